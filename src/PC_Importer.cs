/*
 * Loads point clouds from JSON files, which may be plain or gzip-compressed, and outputs them as
 * Grasshopper trees with one branch per input path index, along with centroids, names and a status
 * list. Each input path is parsed in parallel, either as a single cloud or as a collection whose
 * entries name sibling files, and each cloud is decoded from the base64 "sdpc" channel layout or
 * through RhinoCommon's JSON reader. Per-cloud "extra" metadata keys are gathered into a sorted
 * key list with type hints. When that list no longer matches the extra output parameters, the
 * outputs are rebuilt in a scheduled callback and the component recomputes. The key list, its type
 * hints and the lock flag are saved with the document, and the last solve's clouds feed the
 * viewport preview.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component whose outputs past the fixed four are created at runtime, one per
    /// extra metadata key. The user can lock those outputs or rematch them from the context menu.
    /// </summary>
    public class PC_Importer : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Clouds from the most recent SolveInstance call, kept for DrawViewportMeshes. The list is
        /// recreated at the start of each call, so it is empty after an early return.
        /// </summary>
        private List<PointCloud> _resultClouds;
        /// <summary>
        /// Centroids parallel to _resultClouds by index, used for the text dots drawn in the
        /// preview.
        /// </summary>
        private List<Point3d> _resultCentroids;
        /// <summary>
        /// Names parallel to _resultClouds, used as text-dot labels. A missing index falls back to
        /// "Cloud_i".
        /// </summary>
        private List<string> _resultNames;

        private const int FIXED_OUTPUT_COUNT = 4; // Point Cloud, Centroid, Name, Statistics
        /// <summary>
        /// When true, the first-iteration schema pass is skipped, so the extra outputs stay as they
        /// are whatever keys the files contain.
        /// </summary>
        private bool _locked = false;
        /// <summary>
        /// Extra metadata keys in ordinal sorted order, as produced by the SortedSet in
        /// SolveInstance. Each extra output parameter, in order, must carry one of these names for
        /// ExtraOutputMismatch to report a match.
        /// </summary>
        private List<string> _activeExtraKeys = new List<string>();
        /// <summary>
        /// Key-to-type-name hints, such as "double" or "point3d", that pick the parameter class
        /// when extra outputs are rebuilt. Keys with no hint get a generic parameter.
        /// </summary>
        private Dictionary<string, string> _activeExtraKeyTypes = new Dictionary<string, string>(StringComparer.Ordinal);
        public PC_Importer()
          : base("PointCloud | Point Cloud Importer", "Point Cloud Importer", "Imports Rhino point clouds from JSON format.", "StreetDataInsight", "08 | PointCloud")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access lets many files load in one solve. Marking the input optional lets an
            // unwired component stay silent rather than report missing input.
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(), "JSON", "JSON", "Path to JSON file(s). Accepts .json and .json.gz (compressed). Can be single point cloud files or master collection files.", GH_ParamAccess.list);
            pManager[0].Optional = true; // Make input list optional
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // These four outputs sit at indices 0 to 3, matching FIXED_OUTPUT_COUNT. Every extra
            // metadata output is appended after them.
            pManager.AddParameter(PointCloudUtils.CreateCloudParam(), "Point Cloud", "Cloud", "Imported point clouds.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Centroid", "Ce", "Reference point per cloud.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Name", "Name", "Names of the imported point clouds.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Statistics", "Stats", "Import status and statistics.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs in three stages. Files are loaded in parallel into per-index slots. On the first
        /// iteration, if unlocked, the extra-key schema is rebuilt and the outputs may be
        /// rescheduled. Results are then written into trees where branch {i} holds the clouds from
        /// input path i.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The three result fields are reset on every call, so the preview only ever shows what
            // this solve produced.
            var jsonPaths = new List<string>();
            _resultClouds = new List<PointCloud>();
            _resultCentroids = new List<Point3d>();
            _resultNames = new List<string>();

            // If no data can be collected, the method returns with every output left empty.
            if (!DA.GetDataList(0, jsonPaths))
            {
                return;
            }

            // Handle input parameter flexibility
            if (jsonPaths.Count == 0 || jsonPaths.All(p => string.IsNullOrWhiteSpace(p)))
            {
                // Input parameter is unwired - this is acceptable, just return silently
                return;
            }

            // Each input index gets its own preallocated slot, so the parallel workers write
            // without locking and the outputs keep the input order however the threads finish.
            var resultsByPath = new LoadedPathResult[jsonPaths.Count];
            for (int i = 0; i < jsonPaths.Count; i++)
                resultsByPath[i] = new LoadedPathResult();

            // Warnings come from many threads, so a concurrent bag is used. Their order when
            // reported later is not deterministic.
            var warnings = new ConcurrentBag<string>();

            Parallel.For(0, jsonPaths.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, pathIndex =>
            {
                string filePath = jsonPaths[pathIndex];

                // Blank entries leave the slot with a null Status, so they add no line to the
                // Statistics output.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return;
                }

                if (!File.Exists(filePath))
                {
                    warnings.Add("File not found: " + filePath);
                    resultsByPath[pathIndex].Status = "File not found: " + Path.GetFileName(filePath);
                    return;
                }

                try
                {
                    // Gzip detection goes by the ".gz" extension only, not by the file content.
                    var bytes = ReadRawBytes(filePath);
                    var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
                    var jsonType = DetectJsonType(json);
                    ImportResult result;

                    // A "type" field decides the loader when present. Any other type string falls
                    // through to the invalid-format branch below.
                    if (jsonType == "PointCloudCollection")
                    {
                        result = LoadCollection(filePath, json, warnings);
                    }
                    else if (jsonType == "PointCloud")
                    {
                        // The default name drops up to two extensions. For example, "scan.json.gz"
                        // gives "scan.json" and then "scan", while "scan.json" gives "scan" in one
                        // step.
                        string fileName = Path.GetFileNameWithoutExtension(filePath);
                        if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                            fileName = Path.GetFileNameWithoutExtension(fileName);
                        result = LoadSingleCloud(json, fileName);
                    }
                    else
                    {
                        warnings.Add("Invalid JSON format in: " + filePath);
                        resultsByPath[pathIndex].Status = "Invalid format: " + Path.GetFileName(filePath);
                        return;
                    }

                    // LoadSingleCloud returns an empty result rather than throwing when the
                    // decoded cloud has no points. That case, and a collection where every
                    // reference failed, land here, and the loader's own status is replaced.
                    if (result.Clouds.Count == 0)
                    {
                        warnings.Add("No point clouds imported from: " + filePath);
                        resultsByPath[pathIndex].Status = "No clouds imported: " + Path.GetFileName(filePath);
                        return;
                    }

                    // The list fields are replaced as references rather than copied. They stay
                    // index-parallel: clouds, centroids, names, extras and schemas all share cloud
                    // index j.
                    resultsByPath[pathIndex].Clouds = result.Clouds;
                    resultsByPath[pathIndex].Centroids = result.Centroids;
                    resultsByPath[pathIndex].Names = result.Names;
                    resultsByPath[pathIndex].Extras = result.Extras;
                    resultsByPath[pathIndex].ExtraSchemas = result.ExtraSchemas;
                    resultsByPath[pathIndex].Status = result.Status;
                }
                catch (JsonException ex)
                {
                    // JObject.Parse failures, and any Json.NET conversion errors inside the
                    // loaders, are reported as parse errors rather than generic failures.
                    warnings.Add($"JSON parsing error in {filePath}: {ex.Message}");
                    resultsByPath[pathIndex].Status = "Parse error: " + Path.GetFileName(filePath);
                }
                catch (Exception ex)
                {
                    // Any other exception, such as a missing "count", a bad base64 channel or a
                    // zero-point sdpc cloud in a single-cloud file, marks only this path as
                    // failed. The other paths still load.
                    warnings.Add($"Import failed for {filePath}: {ex.Message}");
                    resultsByPath[pathIndex].Status = "Failed: " + Path.GetFileName(filePath);
                }
            });

            // Warnings are reported on the UI thread after the parallel loop ends, not from inside
            // the workers.
            foreach (var w in warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            // ===== PASS 1: accumulate schema from all loaded paths =====
            if (DA.Iteration == 0 && !_locked)
            {
                // Keys come from the actual "extra" dictionaries, while type hints come from
                // "extraSchema". For each key, the first hint met in path order and then cloud
                // order wins. A key with a hint but no values gets no output.
                var accumulatedKeys = new SortedSet<string>(StringComparer.Ordinal);
                var typeHints = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var r in resultsByPath)
                {
                    for (int i = 0; i < r.ExtraSchemas.Count; i++)
                    {
                        var schemaForCloud = r.ExtraSchemas[i];
                        if (schemaForCloud == null)
                            continue;
                        foreach (var kv in schemaForCloud)
                        {
                            if (!typeHints.ContainsKey(kv.Key))
                                typeHints[kv.Key] = kv.Value;
                        }
                    }

                    foreach (var d in r.Extras)
                    {
                        if (d == null)
                            continue;
                        foreach (var k in d.Keys)
                            accumulatedKeys.Add(k);
                    }
                }

                // The lists match only when both the ordered keys and the key/type pairs are
                // equal. For example, going from [a, b] to [a, b, c], or a change of b's type from
                // "int" to "double", counts as a change.
                var newKeys = accumulatedKeys.ToList();
                bool changed =
                    !newKeys.SequenceEqual(_activeExtraKeys) ||
                    !typeHints.OrderBy(k => k.Key).SequenceEqual(_activeExtraKeyTypes.OrderBy(k => k.Key));

                if (changed)
                {
                    _activeExtraKeys = newKeys;
                    _activeExtraKeyTypes = typeHints;

                    // The stored schema is updated even when the outputs already match, so only a
                    // real difference between the outputs and the keys leads to a rebuild.
                    if (ExtraOutputMismatch())
                    {
                        // Output parameters are not changed during a running solution. The rebuild
                        // is deferred through a scheduled solution after a short delay, and this
                        // solve returns without setting outputs, because RebuildExtraOutputs
                        // expires the component and solves again.
                        OnPingDocument()?.ScheduleSolution(5, _ => RebuildExtraOutputs(recompute: true));
                        return;
                    }
                }
            }

            // ===== PASS 2: route values into per-extra trees =====
            var outTree      = new GH_Structure<IGH_Goo>();
            // Centroid and name trees mirror the cloud tree branch by branch, so item j on branch
            // {i} describes the same cloud in all three trees.
            var centroidTree = new GH_Structure<GH_Point>();
            var nameTree     = new GH_Structure<GH_String>();

            var statusList = new List<string>();

            // The number of extra outputs comes from the parameters actually on the canvas, not
            // from _activeExtraKeys. A locked component therefore fills whatever extra columns it
            // has. Math.Max stops a negative count.
            int expectedExtraOutputs = Math.Max(0, Params.Output.Count - FIXED_OUTPUT_COUNT);
            var extraTrees = new GH_Structure<IGH_Goo>[expectedExtraOutputs];
            for (int i = 0; i < expectedExtraOutputs; i++)
                extraTrees[i] = new GH_Structure<IGH_Goo>();

            for (int pathIndex = 0; pathIndex < jsonPaths.Count; pathIndex++)
            {
                var r = resultsByPath[pathIndex];
                // Failed, missing and successful paths all add a status line in input order,
                // except blank paths, whose status stays null.
                if (r.Status != null)
                    statusList.Add(r.Status);

                if (r.Clouds.Count == 0)
                    continue;

                // The branch index is the input position, not a running count. For inputs [a,
                // missing, b], the clouds land on branches {0} and {2}, and no branch {1} is
                // created.
                var path = new GH_Path(pathIndex);
                var extraRow = r.Extras;

                for (int j = 0; j < r.Clouds.Count; j++)
                {
                    outTree.Append(PointCloudUtils.WrapCloud(r.Clouds[j]), path);
                    centroidTree.Append(new GH_Point(r.Centroids[j]), path);
                    nameTree.Append(new GH_String(r.Names[j]), path);

                    _resultClouds.Add(r.Clouds[j]);
                    _resultCentroids.Add(r.Centroids[j]);
                    _resultNames.Add(r.Names[j]);

                    // Each extra output is filled for every cloud, so the extra trees keep the
                    // same item count per branch as the cloud tree.
                    for (int k = 0; k < expectedExtraOutputs; k++)
                    {
                        // The output's Name is the lookup key into each cloud's extras dictionary,
                        // which uses ordinal comparison. Matching is therefore case-sensitive.
                        var key = Params.Output[FIXED_OUTPUT_COUNT + k].Name;
                        IGH_Goo cell = null;

                        // Legacy clouds store null extras, and a key may be missing on some
                        // clouds. Both cases fall through to a null cell.
                        if (j < extraRow.Count && extraRow[j] != null &&
                            extraRow[j].TryGetValue(key, out var tok))
                        {
                            cell = ExtraEntryToGoo(tok);
                        }

                        // A wrapper around null, rather than skipping the item, keeps positions
                        // aligned with the clouds on the same branch.
                        extraTrees[k].Append(cell ?? new GH_ObjectWrapper((object)null), path);
                    }
                }
            }

            DA.SetDataTree(0, outTree);
            DA.SetDataTree(1, centroidTree);
            DA.SetDataTree(2, nameTree);
            DA.SetDataList(3, statusList);

            // Extra outputs start at index FIXED_OUTPUT_COUNT, in the order the parameters appear
            // on the component.
            for (int k = 0; k < expectedExtraOutputs; k++)
                DA.SetDataTree(FIXED_OUTPUT_COUNT + k, extraTrees[k]);

            if (_resultClouds.Count > 0)
            {
                // The summary counts points across all clouds from this solve. For example, two
                // clouds of 1000 and 500 points report 1500.
                int totalPoints = _resultClouds.Sum(c => c.Count);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Successfully imported {_resultClouds.Count} cloud(s) with {totalPoints} total points from {jsonPaths.Count} file(s)");
            }
        }

        /// <summary>
        /// Reads raw bytes from a file, handling both .json and .json.gz formats.
        /// Returns the decompressed/raw bytes ready for JSON.Parse.
        /// </summary>
        private byte[] ReadRawBytes(string filePath)
        {
            // Uncompressed files use the file length as the initial MemoryStream capacity. Gzip
            // output size is unknown in advance, so it starts at 1 MB and grows as needed.
            if (filePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                using (var ms = new MemoryStream(1024 * 1024)) // 1 MB initial capacity
                {
                    // A pooled 64 KB buffer is reused for the copy loop and handed back in
                    // finally, even if decompression throws part way through.
                    var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
                    try
                    {
                        int bytesRead;
                        while ((bytesRead = gzipStream.Read(buf, 0, buf.Length)) > 0)
                            ms.Write(buf, 0, bytesRead);
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(buf);
                    }
                    // ToArray returns a byte array sized exactly to the data written, not to the
                    // stream's capacity.
                    return ms.ToArray();
                }
            }
            else
            {
                // The file is opened read-only with FileShare.Read, so other readers can keep it
                // open at the same time.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (var ms = new MemoryStream((int)fileStream.Length))
                {
                    var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
                    try
                    {
                        int bytesRead;
                        while ((bytesRead = fileStream.Read(buf, 0, buf.Length)) > 0)
                            ms.Write(buf, 0, bytesRead);
                    }
                    finally
                    {
                        System.Buffers.ArrayPool<byte>.Shared.Return(buf);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Clouds are drawn with point size 2. Empty or null clouds are skipped, and centroid dots
        /// are only added by DrawCentroidDots when this component is selected.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (_resultClouds == null || _resultClouds.Count == 0)
                return;

            foreach (var cloud in _resultClouds)
            {
                if (cloud != null && cloud.Count > 0)
                {
                    args.Display.DrawPointCloud(cloud, 2);
                }
            }

            DrawCentroidDots(args);
        }

        private void DrawCentroidDots(IGH_PreviewArgs args)
        {
            if (_resultCentroids == null || _resultCentroids.Count == 0)
                return;

            var doc = OnPingDocument();
            if (doc == null)
                return;

            // Labels are shown only while this component instance is in the document's selection,
            // which keeps unselected components' previews free of text dots.
            var selectedObjects = doc.SelectedObjects();
            bool isSelected = selectedObjects.Any(o => o.InstanceGuid == this.InstanceGuid);

            if (!isSelected)
                return;

            for (int i = 0; i < _resultCentroids.Count; i++)
            {
                // The centroid list can be longer than the name list, in which case a generated
                // "Cloud_i" label is used.
                var name = i < _resultNames.Count ? _resultNames[i] : $"Cloud_{i}";
                var dot = new TextDot(name, _resultCentroids[i]);
                dot.FontHeight = 18;
                args.Display.DrawDot(dot, System.Drawing.Color.Black, System.Drawing.Color.White, System.Drawing.Color.Black);
            }
        }

        /// <summary>
        /// Checks in priority order: an explicit "type", then a non-empty "clouds" array whose
        /// first entry has a "file" key, then a "data" key. Anything else returns "Unknown", which
        /// SolveInstance reports as an invalid format.
        /// </summary>
        private static string DetectJsonType(JObject json)
        {
            // Check if it has a direct "type" field
            if (json.ContainsKey("type"))
            {
                return json["type"].ToString();
            }

            // Check if it has a "clouds" array with file references (collection structure)
            if (json.ContainsKey("clouds"))
            {
                // Only the first element is checked. Later entries without "file" are filtered out
                // and warned about in LoadCollection.
                if (json["clouds"] is JArray cloudsArray && cloudsArray.Count > 0)
                {
                    var firstCloud = cloudsArray[0];
                    if (firstCloud["file"] != null)
                        return "PointCloudCollection";
                }
            }

            // Check if it's a single PointCloud (has "data" field)
            if (json.ContainsKey("data"))
            {
                return "PointCloud";
            }

            return "Unknown";
        }

        /// <summary>
        /// The presence of an "sdpc" key alone picks the base64 channel decoder over RhinoCommon's
        /// legacy JSON reader.
        /// </summary>
        private static bool IsSdpcFormat(JObject json)
        {
            return json.ContainsKey("sdpc");
        }

        /// <summary>
        /// Result of decoding one cloud. Extras and ExtraSchema are null for legacy clouds, and for
        /// sdpc clouds that lack those sections.
        /// </summary>
        private struct CloudLoadResult
        {
            public PointCloud Cloud;
            public Point3d Centroid;
            public string Name;
            public Dictionary<string, JToken> Extras;
            public Dictionary<string, string> ExtraSchema;
        }

        /// <summary>
        /// Per-input-path slot filled by one parallel worker. The lists start empty, so an unfilled
        /// or failed slot reads as zero clouds in the later passes.
        /// </summary>
        private class LoadedPathResult
        {
            public string Status;
            public List<PointCloud> Clouds = new List<PointCloud>();
            public List<Point3d> Centroids = new List<Point3d>();
            public List<string> Names = new List<string>();
            public List<Dictionary<string, JToken>> Extras = new List<Dictionary<string, JToken>>();
            public List<Dictionary<string, string>> ExtraSchemas = new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Output of a loader. Its five lists stay index-parallel, because every loader adds to all
        /// five together for each accepted cloud.
        /// </summary>
        private class ImportResult
        {
            public List<PointCloud> Clouds = new List<PointCloud>();
            public List<Point3d> Centroids = new List<Point3d>();
            public List<string> Names = new List<string>();
            public List<Dictionary<string, JToken>> Extras = new List<Dictionary<string, JToken>>();
            public List<Dictionary<string, string>> ExtraSchemas = new List<Dictionary<string, string>>();
            public string Status = string.Empty;
        }

        /// <summary>
        /// Reads the master's "clouds" array of {name, file} entries, resolves each file against
        /// the master's folder, and decodes them in parallel. It then collects the successes in the
        /// original order and counts the rest as failed.
        /// </summary>
        private ImportResult LoadCollection(string masterPath, JObject masterJson, ConcurrentBag<string> warnings)
        {
            if (!masterJson.ContainsKey("clouds"))
                throw new Exception("Master JSON does not contain 'clouds' array.");

            string baseDir = Path.GetDirectoryName(masterPath);
            // The cast, and the JObject cast in the loop below, throw if the shapes differ.
            // SolveInstance catches that and marks the whole path as failed.
            var cloudsArray = (JArray)masterJson["clouds"];

            var refs = new List<(string name, string fileName)>();
            foreach (JObject cloudRef in cloudsArray)
            {
                // Entries without "name" are labelled "Unnamed". That name is also the fallback
                // passed to the cloud decoder when the cloud file has no "name" of its own.
                string name = cloudRef["name"]?.ToString() ?? "Unnamed";
                string fileName = cloudRef["file"]?.ToString();
                // Entries without a file are warned about and dropped here, so they do not count
                // toward the "failed" number in the status.
                if (!string.IsNullOrWhiteSpace(fileName))
                    refs.Add((name, fileName));
                else
                    warnings?.Add($"Cloud '{name}' has no file reference.");
            }

            // Nullable slots indexed like refs keep the collection's order and mark failures as
            // null without any locking.
            var ordered = new CloudLoadResult?[refs.Count];
            Parallel.For(0, refs.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
            {
                var (name, fileName) = refs[i];
                // Relative file names resolve against the master file's directory. Path.Combine
                // returns the second argument unchanged when it is already absolute.
                string cloudPath = Path.Combine(baseDir, fileName);
                if (!File.Exists(cloudPath))
                {
                    warnings?.Add($"File not found: {fileName}");
                    return;
                }

                try
                {
                    var bytes = ReadRawBytes(cloudPath);
                    var cloudJson = JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
                    // Referenced files go straight to DeserializeCloud without DetectJsonType, so
                    // only the "sdpc" key decides their format.
                    ordered[i] = DeserializeCloud(cloudJson, name);
                }
                catch (Exception ex)
                {
                    warnings?.Add($"Error loading cloud '{name}': {ex.Message}");
                }
            });

            var result = new ImportResult();
            int failed = 0;
            foreach (var item in ordered)
            {
                // Missing files, thrown errors and empty clouds all count as failures. For
                // example, 3 refs with one missing file give "Imported 2 cloud(s) with N total
                // points (1 failed)".
                if (item.HasValue && item.Value.Cloud != null && item.Value.Cloud.Count > 0)
                {
                    result.Clouds.Add(item.Value.Cloud);
                    result.Centroids.Add(item.Value.Centroid);
                    result.Names.Add(item.Value.Name);
                    result.Extras.Add(item.Value.Extras);
                    result.ExtraSchemas.Add(item.Value.ExtraSchema);
                }
                else
                {
                    failed++;
                }
            }

            int totalPoints = result.Clouds.Sum(c => c.Count);
            result.Status = $"Imported {result.Clouds.Count} cloud(s) with {totalPoints} total points";
            if (failed > 0)
                result.Status += $" ({failed} failed)";

            return result;
        }

        /// <summary>
        /// Decodes a single cloud. Exceptions from DeserializeCloud propagate to SolveInstance's
        /// catch, while an empty cloud gives an empty result with a failure status.
        /// </summary>
        private ImportResult LoadSingleCloud(JObject cloudJson, string defaultName = "PointCloud")
        {
            var result = new ImportResult();
            var loaded = DeserializeCloud(cloudJson, defaultName);

            if (loaded.Cloud != null && loaded.Cloud.Count > 0)
            {
                result.Clouds.Add(loaded.Cloud);
                result.Names.Add(loaded.Name);
                result.Centroids.Add(loaded.Centroid);
                result.Extras.Add(loaded.Extras);
                result.ExtraSchemas.Add(loaded.ExtraSchema);
                result.Status = $"Imported 1 cloud with {loaded.Cloud.Count} points";
            }
            else
            {
                result.Status = "Failed to import point cloud";
            }

            return result;
        }

        private CloudLoadResult DeserializeCloud(JObject json, string fallbackName)
        {
            if (!IsSdpcFormat(json))
                return DeserializeLegacyCloud(json, fallbackName);

            return DeserializeSdpcCloud(json, fallbackName);
        }

        /// <summary>
        /// Reads "count", "name", "schema", "channels", and the optional "centroid", "extra" and
        /// "extraSchema" keys. It decodes the xyz, normals and rgb channels concurrently and builds
        /// a cloud from them. A missing "count" or "schema" makes the token access throw.
        /// </summary>
        private CloudLoadResult DeserializeSdpcCloud(JObject json, string fallbackName)
        {
            int n = json["count"].Value<int>();
            string name = json["name"]?.ToString() ?? fallbackName;

            // Zero-point cloud: skip entirely rather than crash in downstream 0×N work.
            if (n <= 0)
                throw new Exception("Cloud has zero points.");

            // Tolerate missing channels by checking against the schema.
            var schema = new HashSet<string>(
                json["schema"].ToObject<string[]>(),
                StringComparer.OrdinalIgnoreCase);

            // The "schema" names are matched case-insensitively. A channel listed there but absent
            // from "channels" gives a null string and is skipped at decode time.
            bool hasN = schema.Contains("normals");
            bool hasC = schema.Contains("rgb");

            var channels = (JObject)json["channels"];
            if (!channels.ContainsKey("xyz"))
                throw new Exception("SDPC cloud missing required 'xyz' channel.");
            string xyzB64  = channels["xyz"]?.ToString();
            string normB64 = hasN ? channels["normals"]?.ToString() : null;
            string rgbB64  = hasC ? channels["rgb"]?.ToString()     : null;

            // A stored three-element centroid is used as is. Any other shape leaves Point3d.Unset,
            // and the mean of the points is computed after the cloud is built.
            Point3d centroid = Point3d.Unset;
            var centroidToken = json["centroid"];
            if (centroidToken != null && centroidToken.Type == JTokenType.Array)
            {
                var arr = centroidToken.ToObject<double[]>();
                if (arr != null && arr.Length == 3)
                    centroid = new Point3d(arr[0], arr[1], arr[2]);
            }

            Dictionary<string, JToken> extras = null;
            var extraToken = json["extra"];
            if (extraToken != null && extraToken.Type == JTokenType.Object)
            {
                // Each value in "extra" is kept as a raw token. ExtractEntryToGoo is not involved
                // here; later, ExtraEntryToGoo expects each value to be an object with "type" and
                // "value" keys.
                extras = new Dictionary<string, JToken>(StringComparer.Ordinal);
                foreach (var prop in ((JObject)extraToken).Properties())
                    extras[prop.Name] = prop.Value;
            }

            Dictionary<string, string> extraSchema = null;
            var extraSchemaToken = json["extraSchema"];
            if (extraSchemaToken != null && extraSchemaToken.Type == JTokenType.Object)
            {
                // Maps key to type name. Entries with an empty or null type string are dropped, so
                // those keys later get a generic output parameter.
                extraSchema = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var prop in ((JObject)extraSchemaToken).Properties())
                    if (!string.IsNullOrEmpty(prop.Value?.ToString()))
                        extraSchema[prop.Name] = prop.Value.ToString();
            }

            Point3d[]        pts     = null;
            Vector3d[]       normals = null;
            System.Drawing.Color[] colors  = null;

            // The three decodes share no data. Each writes only its own local array, so running
            // them concurrently needs no synchronisation.
            Parallel.Invoke(
                () => { pts     = DecodeXyzF32(xyzB64, n); },
                () => { if (hasN && normB64 != null) normals = DecodeNormalsF32(normB64, n); },
                () => { if (hasC && rgbB64  != null) colors  = DecodeColors(rgbB64, n);     }
            );

            var cloud = BuildPointCloud(pts, normals, colors);
            if (centroid == Point3d.Unset)
                centroid = CalculateCentroidFast(cloud);

            return new CloudLoadResult { Cloud = cloud, Centroid = centroid, Name = name, Extras = extras, ExtraSchema = extraSchema };
        }

        /// <summary>
        /// The channel layout is planar: n x floats, then n y floats, then n z floats, read in the
        /// machine's byte order. For n = 2, bytes 0 to 7 hold x0 and x1, bytes 8 to 15 hold y0 and
        /// y1, and bytes 16 to 23 hold z0 and z1. The data must be at least 12n bytes long.
        /// </summary>
        private static Point3d[] DecodeXyzF32(string base64, int n)
        {
            byte[] raw = Convert.FromBase64String(base64);
            var xs = new float[n]; var ys = new float[n]; var zs = new float[n];
            Buffer.BlockCopy(raw, 0,     xs, 0, n * 4);
            Buffer.BlockCopy(raw, n * 4, ys, 0, n * 4);
            Buffer.BlockCopy(raw, n * 8, zs, 0, n * 4);
            var result = new Point3d[n];
            for (int i = 0; i < n; i++)
                result[i] = new Point3d(xs[i], ys[i], zs[i]);
            return result;
        }

        /// <summary>
        /// Uses the same planar float layout as DecodeXyzF32: all X components first, then all Y,
        /// then all Z.
        /// </summary>
        private static Vector3d[] DecodeNormalsF32(string base64, int n)
        {
            byte[] raw = Convert.FromBase64String(base64);
            var nx = new float[n]; var ny = new float[n]; var nz = new float[n];
            Buffer.BlockCopy(raw, 0,     nx, 0, n * 4);
            Buffer.BlockCopy(raw, n * 4, ny, 0, n * 4);
            Buffer.BlockCopy(raw, n * 8, nz, 0, n * 4);
            var result = new Vector3d[n];
            for (int i = 0; i < n; i++)
                result[i] = new Vector3d(nx[i], ny[i], nz[i]);
            return result;
        }

        /// <summary>
        /// The channel is interleaved at 4 bytes per point, in the order red, green, blue, alpha.
        /// For example, bytes 255, 0, 0, 128 for a point give a half-transparent red, because
        /// FromArgb takes alpha first.
        /// </summary>
        private static System.Drawing.Color[] DecodeColors(string base64, int n)
        {
            byte[] raw = Convert.FromBase64String(base64);
            var result = new System.Drawing.Color[n];
            for (int i = 0; i < n; i++)
                result[i] = System.Drawing.Color.FromArgb(raw[i * 4 + 3], raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2]);
            return result;
        }

        /// <summary>
        /// The xyz array sets the cloud size. The normal and colour arrays, when present, are
        /// indexed by the same point index and must hold at least that many entries.
        /// </summary>
        private static PointCloud BuildPointCloud(Point3d[] pts, Vector3d[] normals, System.Drawing.Color[] colors)
        {
            int n = pts.Length;
            bool hasN = normals != null;
            bool hasC = colors  != null;

            var cloud = new PointCloud();
            // Prefer one-shot AddRange overloads to avoid N+1 ReserveUnusedSpace allocations.
            if (!hasN && !hasC)
                cloud.AddRange(pts);
            else if (!hasN)
                cloud.AddRange(pts, colors);
            else if (!hasC)
            {
                // Without colours, normals are added point by point.
                for (int i = 0; i < n; i++)
                    cloud.Add(pts[i], normals[i]);
            }
            else
            {
                for (int i = 0; i < n; i++)
                    cloud.Add(pts[i], normals[i], colors[i]);
            }
            return cloud;
        }

        /// <summary>
        /// Turns a {"type", "value"} entry into the matching Grasshopper goo. A non-object entry or
        /// a missing key gives null, which SolveInstance writes as a null wrapper.
        /// </summary>
        private IGH_Goo ExtraEntryToGoo(JToken entryToken)
        {
            if (entryToken == null || entryToken.Type != JTokenType.Object)
                return null;

            var typeToken = entryToken["type"];
            var valueToken = entryToken["value"];
            if (typeToken == null || valueToken == null)
                return null;

            string type = typeToken.ToString();
            try
            {
                switch (type)
                {
                    case "string":
                        return new GH_String(valueToken.ToString());
                    case "double":
                    case "float":
                        return new GH_Number(valueToken.Value<double>());
                    case "int":
                        return new GH_Integer(valueToken.Value<int>());
                    case "long":
                        // GH_Integer is int-backed; the value is narrowed to int.
                        return new GH_Integer((int)valueToken.Value<long>());
                    case "bool":
                        return new GH_Boolean(valueToken.Value<bool>());
                    case "datetime":
                        // Parsing uses the invariant culture, so the date text is read the same
                        // way whatever the machine's locale.
                        if (DateTime.TryParse(valueToken.ToString(), CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out var dt))
                            return new GH_Time(dt);
                        return new GH_String(valueToken.ToString()); // preserve raw string on parse failure
                    case "color":
                    {
                        // The value object holds the keys a, r, g and b, with alpha first to match
                        // the FromArgb order.
                        var c = System.Drawing.Color.FromArgb(
                            valueToken["a"].Value<int>(),
                            valueToken["r"].Value<int>(),
                            valueToken["g"].Value<int>(),
                            valueToken["b"].Value<int>());
                        return new GH_Colour(c);
                    }
                    case "point3d":
                        return new GH_Point(new Point3d(
                            valueToken["x"].Value<double>(),
                            valueToken["y"].Value<double>(),
                            valueToken["z"].Value<double>()));
                    case "vector3d":
                        return new GH_Vector(new Vector3d(
                            valueToken["x"].Value<double>(),
                            valueToken["y"].Value<double>(),
                            valueToken["z"].Value<double>()));
                    case "plane":
                    {
                        var o = valueToken["origin"];
                        var x = valueToken["xaxis"];
                        var y = valueToken["yaxis"];
                        // The plane comes from an origin plus x and y axis vectors. RhinoCommon's
                        // plane constructor derives the z axis from the two axes.
                        var plane = new Plane(
                            new Point3d(o["x"].Value<double>(), o["y"].Value<double>(), o["z"].Value<double>()),
                            new Vector3d(x["x"].Value<double>(), x["y"].Value<double>(), x["z"].Value<double>()),
                            new Vector3d(y["x"].Value<double>(), y["y"].Value<double>(), y["z"].Value<double>()));
                        return new GH_Plane(plane);
                    }
                    case "interval":
                        return new GH_Interval(new Interval(
                            valueToken["t0"].Value<double>(),
                            valueToken["t1"].Value<double>()));
                    case "transform":
                    {
                        // The element at row r and column c is arr[r * 4 + c]. For example,
                        // arr[3], arr[7] and arr[11] fill M03, M13 and M23, the translation
                        // column.
                        var arr = valueToken.ToObject<double[]>(); // 16 doubles, row-major
                        var t = new Rhino.Geometry.Transform
                        {
                            M00 = arr[0],  M01 = arr[1],  M02 = arr[2],  M03 = arr[3],
                            M10 = arr[4],  M11 = arr[5],  M12 = arr[6],  M13 = arr[7],
                            M20 = arr[8],  M21 = arr[9],  M22 = arr[10], M23 = arr[11],
                            M30 = arr[12], M31 = arr[13], M32 = arr[14], M33 = arr[15]
                        };
                        return new GH_Transform(t);
                    }
                    case "line":
                    {
                        var from = valueToken["from"];
                        var to   = valueToken["to"];
                        return new GH_Line(new Line(
                            new Point3d(from["x"].Value<double>(), from["y"].Value<double>(), from["z"].Value<double>()),
                            new Point3d(to["x"].Value<double>(),   to["y"].Value<double>(),   to["z"].Value<double>())));
                    }
                    case "rectangle3d":
                    {
                        var plane = valueToken["plane"];
                        var px    = valueToken["x"];   // width interval
                        var py    = valueToken["y"];   // height interval
                        var origin = plane["origin"];
                        var xaxis  = plane["xaxis"];
                        var yaxis  = plane["yaxis"];
                        // The rectangle is built from a plane plus x and y intervals measured
                        // along that plane's axes, taken from nested plane and interval objects.
                        var rect = new Rectangle3d(
                            new Plane(
                                new Point3d(origin["x"].Value<double>(), origin["y"].Value<double>(), origin["z"].Value<double>()),
                                new Vector3d(xaxis["x"].Value<double>(),  xaxis["y"].Value<double>(),  xaxis["z"].Value<double>()),
                                new Vector3d(yaxis["x"].Value<double>(),  yaxis["y"].Value<double>(),  yaxis["z"].Value<double>())),
                            new Interval(px["t0"].Value<double>(), px["t1"].Value<double>()),
                            new Interval(py["t0"].Value<double>(), py["t1"].Value<double>()));
                        return new GH_Rectangle(rect);
                    }
                    default:
                        // Unknown types fall back to their string form.
                        return new GH_String(valueToken.ToString());
                }
            }
            catch
            {
                return new GH_String(valueToken.ToString());
            }
        }

        /// <summary>
        /// Handles clouds stored as RhinoCommon JSON under "data". The centroid is always computed
        /// from the points, and no extra metadata is read.
        /// </summary>
        private CloudLoadResult DeserializeLegacyCloud(JObject cloudJson, string fallbackName)
        {
            if (!cloudJson.ContainsKey("data"))
                throw new Exception("Legacy cloud JSON does not contain 'data' field.");

            // The "data" value is turned to text and parsed again, so it can be either an embedded
            // object or a string holding JSON.
            var dataJson = JObject.Parse(cloudJson["data"].ToString());
            // Every property value is turned to text, giving the string dictionary that
            // CommonObject.FromJSON takes.
            var jsonDict = dataJson.Properties().ToDictionary(p => p.Name, p => p.Value.ToString());

            var rhinoCommon = Rhino.Runtime.CommonObject.FromJSON(jsonDict);
            if (!(rhinoCommon is PointCloud cloud))
                throw new Exception("Legacy deserialization returned " + (rhinoCommon?.GetType().Name ?? "null") + ".");

            return new CloudLoadResult
            {
                Cloud    = cloud,
                Centroid = CalculateCentroidFast(cloud),
                Name     = cloudJson["name"]?.ToString() ?? fallbackName,
                Extras   = null,
                ExtraSchema = null
            };
        }

        /// <summary>
        /// Returns the arithmetic mean of the point locations. For example, (0, 0, 0) and (2, 4, 6)
        /// give (1, 2, 3). A null or empty cloud gives the world origin.
        /// </summary>
        private static Point3d CalculateCentroidFast(PointCloud cloud)
        {
            if (cloud == null || cloud.Count == 0)
            {
                return Point3d.Origin;
            }

            double sumX = 0.0, sumY = 0.0, sumZ = 0.0;
            int count = cloud.Count;

            for (int i = 0; i < count; i++)
            {
                var loc = cloud[i].Location;
                sumX += loc.X;
                sumY += loc.Y;
                sumZ += loc.Z;
            }

            // The three sums are multiplied by the reciprocal, so the division is done only once.
            double inv = 1.0 / count;
            return new Point3d(sumX * inv, sumY * inv, sumZ * inv);
        }

        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            // The checkmark reflects the lock state at the moment the menu opens. Clicking only
            // toggles the flag and does not trigger a new solve.
            var lockItem = new System.Windows.Forms.ToolStripMenuItem("Lock Outputs") { Checked = _locked };
            lockItem.Click += (s, e) => { _locked = !_locked; };
            menu.Items.Add(lockItem);

            var matchItem = new System.Windows.Forms.ToolStripMenuItem("Match Outputs");
            // Unlocks and rebuilds from the stored key list, which reflects the last unlocked
            // first-iteration solve. If the outputs already match, nothing changes and no
            // recompute happens.
            matchItem.Click += (s, e) => { _locked = false; RebuildExtraOutputs(recompute: true); };
            menu.Items.Add(matchItem);
        }

        // True when the extra output columns on the canvas don't match _activeExtraKeys.
        private bool ExtraOutputMismatch()
        {
            // A mismatch is either a different count of extra outputs or any position whose output
            // Name differs from the key at the same index.
            int currentExtraCount = Params.Output.Count - FIXED_OUTPUT_COUNT;
            if (currentExtraCount != _activeExtraKeys.Count)
                return true;
            for (int i = 0; i < _activeExtraKeys.Count; i++)
            {
                if (Params.Output[FIXED_OUTPUT_COUNT + i].Name != _activeExtraKeys[i])
                    return true;
            }
            return false;
        }

        // Single source of truth for rebuilding extra output columns.
        // Callers are responsible for checking _locked before calling.
        private void RebuildExtraOutputs(bool recompute)
        {
            // Does nothing when the outputs already match, so no undo record is made and the
            // component is not expired.
            if (!ExtraOutputMismatch()) return;

            RecordUndoEvent("Rebuild Extra Outputs");

            // Extra outputs are removed from the end. Each is first disconnected from its
            // downstream recipients, so no wire is left pointing at a removed parameter.
            while (Params.Output.Count > FIXED_OUTPUT_COUNT)
            {
                var p = Params.Output[Params.Output.Count - 1];
                foreach (var recipient in p.Recipients.ToList())
                    recipient.RemoveSource(p);
                Params.UnregisterOutputParameter(p);
            }

            // New outputs follow _activeExtraKeys order, which is ordinal sorted, so
            // ExtraOutputMismatch sees a match after the rebuild.
            foreach (var key in _activeExtraKeys)
            {
                string typeStr = _activeExtraKeyTypes.TryGetValue(key, out var t) ? t : null;
                Params.RegisterOutputParam(CreateTypedOutputParam(key, typeStr));
            }

            // Tells Grasshopper that the parameters changed, then reapplies names and tree access,
            // before the optional expire triggers a new solve with the new outputs.
            Params.OnParametersChanged();
            VariableParameterMaintenance();
            if (recompute)
                ExpireSolution(true);
        }

        /// <summary>
        /// Maps a type-hint string to a typed output parameter, so downstream wires see the right
        /// data type. A null or unrecognised hint gives a generic object parameter.
        /// </summary>
        private static IGH_Param CreateTypedOutputParam(string key, string typeStr)
        {
            IGH_Param p;
            switch (typeStr)
            {
                case "double":
                case "float":   p = new Grasshopper.Kernel.Parameters.Param_Number();  break;
                case "int":
                case "long":    p = new Grasshopper.Kernel.Parameters.Param_Integer(); break;
                case "string":  p = new Grasshopper.Kernel.Parameters.Param_String();  break;
                case "bool":    p = new Grasshopper.Kernel.Parameters.Param_Boolean(); break;
                case "datetime":p = new Grasshopper.Kernel.Parameters.Param_Time();    break;
                case "color":   p = new Grasshopper.Kernel.Parameters.Param_Colour();  break;
                case "point3d": p = new Grasshopper.Kernel.Parameters.Param_Point();   break;
                case "vector3d":p = new Grasshopper.Kernel.Parameters.Param_Vector();  break;
                case "plane":   p = new Grasshopper.Kernel.Parameters.Param_Plane();    break;
                case "interval":p = new Grasshopper.Kernel.Parameters.Param_Interval();  break;
                case "transform":p= new Grasshopper.Kernel.Parameters.Param_Transform(); break;
                case "line":    p = new Grasshopper.Kernel.Parameters.Param_Line();      break;
                case "rectangle3d": p = new Grasshopper.Kernel.Parameters.Param_Rectangle(); break;
                default:        p = new Grasshopper.Kernel.Parameters.Param_GenericObject(); break;
            }
            p.Name        = key;
            p.NickName    = key;
            p.Description = "Extra metadata: " + key;
            p.Access      = Grasshopper.Kernel.GH_ParamAccess.tree;
            // Nicknames are fixed, because SolveInstance finds each output's key through its Name,
            // and renaming here would only confuse the canvas labels.
            p.MutableNickName = false;
            return p;
        }

        /// <summary>
        /// Users cannot add or remove parameters by hand. Only RebuildExtraOutputs changes the
        /// extra outputs.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index) { return false; }
        public bool CanRemoveParameter(GH_ParameterSide side, int index) { return false; }
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) { return new Grasshopper.Kernel.Parameters.Param_GenericObject(); }
        public bool DestroyParameter(GH_ParameterSide side, int index) { return true; }

        /// <summary>
        /// Re-applies key names, tree access and fixed nicknames to the extra outputs. Outputs
        /// beyond the key count keep their names but still get tree access.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            for (int i = FIXED_OUTPUT_COUNT; i < Params.Output.Count; i++)
            {
                int extraIdx = i - FIXED_OUTPUT_COUNT;
                if (extraIdx < _activeExtraKeys.Count)
                {
                    Params.Output[i].Name = _activeExtraKeys[extraIdx];
                    Params.Output[i].NickName = _activeExtraKeys[extraIdx];
                    Params.Output[i].Description = "Extra metadata: " + _activeExtraKeys[extraIdx];
                }
                Params.Output[i].Access = GH_ParamAccess.tree;
                Params.Output[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Stores keys by index so their order survives a reload. Type pairs are written as
        /// matching ExtraTypeKey_i and ExtraTypeVal_i entries, in dictionary enumeration order.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("Locked", _locked);

            writer.SetInt32("ExtraKeyCount", _activeExtraKeys.Count);
            for (int i = 0; i < _activeExtraKeys.Count; i++)
                writer.SetString("ExtraKey_" + i.ToString(), _activeExtraKeys[i]);

            writer.SetInt32("ExtraKeyTypeCount", _activeExtraKeyTypes.Count);
            int idx = 0;
            foreach (var kvp in _activeExtraKeyTypes)
            {
                writer.SetString("ExtraTypeKey_" + idx.ToString(), kvp.Key);
                writer.SetString("ExtraTypeVal_" + idx.ToString(), kvp.Value);
                idx++;
            }

            return base.Write(writer);
        }

        /// <summary>
        /// Restores the lock flag, the key list and the type map, so that the next unlocked
        /// first-iteration solve can compare fresh file keys against the saved schema and skip a
        /// rebuild when nothing changed.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            reader.TryGetBoolean("Locked", ref _locked);

            _activeExtraKeys.Clear();
            int keyCount = 0;
            if (reader.TryGetInt32("ExtraKeyCount", ref keyCount))
            {
                for (int i = 0; i < keyCount; i++)
                {
                    string s = string.Empty;
                    // Missing or empty entries are skipped, so later keys move down one index
                    // instead of leaving a gap.
                    if (reader.TryGetString("ExtraKey_" + i.ToString(), ref s) && !string.IsNullOrEmpty(s))
                        _activeExtraKeys.Add(s);
                }
            }

            _activeExtraKeyTypes.Clear();
            int typeCount = 0;
            if (reader.TryGetInt32("ExtraKeyTypeCount", ref typeCount))
            {
                for (int i = 0; i < typeCount; i++)
                {
                    string k = string.Empty, v = string.Empty;
                    // A type pair is kept only when both strings read and the key is non-empty. An
                    // empty value string is still stored.
                    if (reader.TryGetString("ExtraTypeKey_" + i.ToString(), ref k) &&
                        reader.TryGetString("ExtraTypeVal_" + i.ToString(), ref v) &&
                        !string.IsNullOrEmpty(k))
                    {
                        _activeExtraKeyTypes[k] = v;
                    }
                }
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Returning true lets Grasshopper call DrawViewportMeshes for this component.
        /// </summary>
        public override bool IsPreviewCapable
        {
            get { return true; }
        }
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.PC_Importer;
        /// <summary>
        /// Grasshopper identifies the component in saved documents by this fixed GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("BC9322CA-C2B8-4174-AD40-FBBAD570C577");
    }
}
