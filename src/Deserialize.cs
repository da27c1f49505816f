/*
 * Reads JSON from a file path or from raw text and publishes it in one of three modes picked from
 * the context menu: as plain text, deserialized into one output per top-level property or per
 * array element, or as parallel trees of panorama metadata. SolveInstance parses the input and
 * hands the result to the handler for the current mode. The deserialize handlers scan every input
 * value on the first iteration and record the detected keys in uniqueChildProperties and
 * currentJsonKeys. When the outputs no longer match those keys, they schedule a solution that
 * rebuilds the outputs and expires the component. The panorama handler walks the JSON, looks for
 * `<panoId>_metadata.json` and `<panoId>_Depthmap.bin` files in the input file's folder, and
 * appends to trees that share branch paths. Mode flags, filters and keys are saved by Write and
 * restored by Read, which also rebuilds the outputs for the saved mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Rhino;
using Rhino.Geometry;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace StreetDataInsight
{
    public class JSONReader : GH_Component, IGH_VariableParameterComponent
    {
        #region Fields
        /*  All user-specified properties are stored in fields. */
        private bool useSDI = false;
        /// <summary>
        /// Set together with useSDI by the toggle handlers, which never leave both true; when both
        /// are false the component runs in plain text mode.
        /// </summary>
        private bool useDeserialize = false;
        /// <summary>
        /// When true, the deserialize handlers and the empty-input and error paths in SolveInstance
        /// leave the outputs as they are instead of rebuilding or resetting them.
        /// </summary>
        private bool structureLocked = false;  // Track if structure is locked (default false for auto-adaptation)
        /// <summary>
        /// Ordered key list from the last schema detection; it is compared with SequenceEqual, so
        /// the same keys in another order still count as a change; it is saved by Write and
        /// reloaded by Read.
        /// </summary>
        private List<string> currentJsonKeys = new List<string>();  // Track JSON property names
        /// <summary>
        /// Maps each detected property name to the JToken runtime type of its first occurrence; its
        /// keys decide which outputs exist, and a JArray type gives list access.
        /// </summary>
        private Dictionary<string, Type> uniqueChildProperties = new Dictionary<string, Type>();  // Track property names and types
        /// <summary>
        /// Panorama mode only: when true, a pano ID with no metadata file next to the input
        /// produces no items at all instead of placeholder values.
        /// </summary>
        private bool filterMissingFiles = true;  // New filter option
        /// <summary>
        /// When true, panoramas that fail IsMetadataComplete are dropped in panorama mode.
        /// </summary>
        private bool filterIncompleteMetadata = true;  // New filter option for incomplete metadata
        #endregion

        #region Component
        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor that handles all 3 Create Instance arguments.
        /// Name - e.g "MyNewComponent".
        /// NickName - e.g "Awesome".
        /// Description - e.g "This awesome component does so much!
        /// Category - Grasshopper tab/panel.
        /// Subcategory - Grasshopper sub-tab.
        /// </summary>
        public JSONReader()
          : base("Utilities | JSON Reader", "JSON Reader",
              "Reads a complete JSON file or extracts specific panorama metadata or deserializes JSON structure.\r\n    ======================================================\r\n    This script is based on the code by Jordan Blake, available at\r\n    https://code.example/jordanblake/jSwan/blob/master/jSwan/Deserialize.cs\r\n    ======================================================",
              "StreetDataInsight", "10 | Utilities")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Declared as a file path, but SolveInstance also accepts literal JSON text here;
            // File.Exists decides which one it is.
            pManager.AddParameter(new Param_FilePath(), "JSON", "JSON", "Path to a JSON file or raw JSON string content.", GH_ParamAccess.item);
            // Optional, so a disconnected or empty input still reaches SolveInstance, which then
            // clears the outputs instead of the solver marking the component as failed.
            pManager[0].Optional = true;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Initial single output; the mode-change methods later replace or rename it.
            pManager.AddGenericParameter("Data", "Data", "Full JSON data structure.", GH_ParamAccess.tree);
        }
        #endregion

        #region SolveInstance (Component)
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Stays null when nothing is connected, which the empty check below handles.
            string inputData = null;
            DA.GetData(0, ref inputData);

            // An empty input clears every output; in unlocked deserialize mode it also collapses
            // the component back to one output.
            if (string.IsNullOrEmpty(inputData))
            {
                // Reset to single output when input is cleared (only if we were in deserialize mode)
                if (useDeserialize && !structureLocked)
                {
                    // Only schedules work when there are cached keys, so repeated empty solves do
                    // not keep rebuilding.
                    ResetToSingleOutput();
                }
                // Sets each existing output to null so stale values from the last valid input do
                // not remain.
                ClearAllOutputs(DA);
                return;
            }

            // Any failure from file reading, parsing, casting or the handlers falls through to the
            // catch below.
            try
            {
                // Get JSON content
                string jsonContent;
                // If the string names an existing file, its contents are read; any other string is
                // parsed directly as JSON.
                if (System.IO.File.Exists(inputData))
                {
                    jsonContent = System.IO.File.ReadAllText(inputData);
                }
                else
                {
                    jsonContent = inputData;
                }

                // Parse JSON data
                JToken jsonToken = JToken.Parse(jsonContent);
                // Object view of the input that panorama mode indexes by key name.
                JObject jsonData;
                
                // A top-level array is wrapped under the key "array", so [1,2] becomes
                // {"array":[1,2]} and can still be read as an object.
                if (jsonToken is JArray jsonArray)
                {
                    // Para arrays, crear un wrapper object o manejar por separado
                    jsonData = new JObject();
                    jsonData.Add("array", jsonArray);
                }
                else
                {
                    // A bare scalar such as 42 is neither array nor object, so this cast throws
                    // and the catch clears the outputs.
                    jsonData = (JObject)jsonToken;
                }

                // Progressive processing based on mode
                if (!useSDI && !useDeserialize)
                {
                    // Normal mode - just output the full JSON as text
                    SetDataSafely(DA, 0, jsonContent);
                }
                else if (useDeserialize)
                {
                    // Deserialize mode - handle arrays or objects differently
                    if (jsonToken is JArray jsonArrayData)
                    {
                        // Arrays go to the per-element handler with the unwrapped JArray rather
                        // than the wrapper object.
                        HandleArrayDeserialization(jsonArrayData, DA);
                    }
                    else
                    {
                        // Objects get one output per top-level property name.
                        HandleDeserializeMode(jsonData, DA);
                    }
                }
                else if (useSDI)
                {
                    // SDI mode - try to extract panorama data
                    HandleSDIMode(jsonData, DA, inputData);
                }
            }
            catch (Exception)
            {
                // Reset to single output on error (only if we were in deserialize mode)
                if (useDeserialize && !structureLocked)
                {
                    // Same reset as the empty-input path: invalid JSON in unlocked deserialize
                    // mode returns to a single output.
                    ResetToSingleOutput();
                }
                // Errors are swallowed without a runtime message; the only visible effect is empty
                // outputs.
                ClearAllOutputs(DA);
            }
        }

        // Reset to single output when input is removed or invalid
        private void ResetToSingleOutput()
        {
            // Only reset if we currently have custom properties or keys
            if (uniqueChildProperties.Count > 0 || currentJsonKeys.Count > 0)
            {
                // Clearing both caches means the next valid JSON is always seen as a new schema
                // and triggers an output rebuild.
                uniqueChildProperties.Clear();
                currentJsonKeys.Clear();
                
                // Schedule the structure change but ensure component remains solvable
                OnPingDocument()?.ScheduleSolution(5, doc =>
                {
                    // Runs inside the scheduled callback, before the next solution starts, because
                    // outputs cannot be added or removed while a solution is in progress.
                    RecordUndoEvent("Reset Outputs");
                    
                    // Remove all outputs except the first one
                    while (Params.Output.Count > 1)
                    {
                        // Outputs are removed from the end so the indices of the ones that remain
                        // stay valid.
                        var lastParam = Params.Output[Params.Output.Count - 1];
                        if (lastParam != null)
                        {
                            // RemoveSource shrinks Recipients, so the loop keeps taking index 0
                            // until every downstream wire is gone.
                            while (lastParam.Recipients.Count > 0)
                            {
                                lastParam.Recipients[0].RemoveSource(lastParam);
                            }
                        }
                        // Removes the output only after its wires have been detached.
                        Params.UnregisterOutputParameter(lastParam);
                    }
                    
                    // Ensure we have exactly one output (add if none exist)
                    if (Params.Output.Count == 0)
                    {
                        // Only reached if every output was removed; registers a generic item
                        // output so the component still has something to write to.
                        Params.RegisterOutputParam(new Param_GenericObject 
                        { 
                            Name = "Data", 
                            NickName = "Data",
                            Description = "No valid JSON data",
                            Access = GH_ParamAccess.item
                        });
                    }
                    else
                    {
                        // Rename existing first output
                        Params.Output[0].Name = "Data";
                        // Keeps the existing first output and its wires, changing only its labels
                        // and access.
                        Params.Output[0].NickName = "Data";
                        Params.Output[0].Description = "No valid JSON data";
                        // Item access, because SolveInstance writes a single value here in the
                        // modes that use this output.
                        Params.Output[0].Access = GH_ParamAccess.item;
                    }
                    
                    // Tells the canvas the parameter layout changed so the component is redrawn
                    // and its layout recalculated.
                    Params.OnParametersChanged();
                    // Expires and recomputes right away so the new single output gets data.
                    ExpireSolution(true);
                });
            }
        }

        // Handle SDI mode (panorama metadata extraction)
        private void HandleSDIMode(JObject jsonData, IGH_DataAccess DA, string inputPath)
        {
            // Stays empty for raw-text input, so the later Path.Combine calls give bare file names
            // such as "abc_metadata.json".
            string baseDirectory = "";
            if (!string.IsNullOrEmpty(inputPath) && System.IO.File.Exists(inputPath))
            {
                // The metadata and depthmap files are looked up in the same folder as the input
                // JSON file.
                baseDirectory = System.IO.Path.GetDirectoryName(inputPath);
            }

            // Initialize output trees
            var panoIDsTree = new GH_Structure<GH_String>();
            var sitesTree = new GH_Structure<GH_String>();
            var locationsTree = new GH_Structure<GH_String>();
            var elevationsTree = new GH_Structure<GH_Number>();
            var northsTree = new GH_Structure<GH_Number>();
            var datesTree = new GH_Structure<GH_Time>();
            var headingsTree = new GH_Structure<GH_Number>();
            var pitchsTree = new GH_Structure<GH_Number>();
            var rollsTree = new GH_Structure<GH_Number>();
            var copyrightsTree = new GH_Structure<GH_String>();
            var successesTree = new GH_Structure<GH_Boolean>();
            var depthmapTree = new GH_Structure<GH_String>();
            var statisticsTree = new GH_Structure<GH_String>();

            // Check if this is from Reader360 (has Statistics and PointLists)
            if (jsonData["Statistics"] != null && jsonData["PointLists"] != null)
            {
                // Add global statistics (at path 0)
                var globalStats = jsonData["Statistics"];
                // The label becomes the "=== Global ===" header line of the text block.
                string formattedGlobalStats = FormatStatistics(globalStats, "Global");
                statisticsTree.Append(new GH_String(formattedGlobalStats), new Grasshopper.Kernel.Data.GH_Path(0));
                
                // From Reader360 - process PointLists
                var pointLists = jsonData["PointLists"] as JObject;
                if (pointLists != null)
                {
                    // Starts at 1 because branch {0} is reserved for the global statistics; the
                    // second point list's third location ends up at {2;2}.
                    int pointListIndex = 1;
                    
                    foreach (var pointListProp in pointLists.Properties())
                    {
                        // Null if the value is not an object; the Statistics lookup on the next
                        // lines uses it directly.
                        var pointList = pointListProp.Value as JObject;
                        
                        // Extract PointList-level statistics (at path [pointListIndex])
                        if (pointList["Statistics"] != null)
                        {
                            var pointListStats = pointList["Statistics"];
                            string formattedPointListStats = FormatStatistics(pointListStats, "PointList: " + pointListProp.Name);
                            statisticsTree.Append(new GH_String(formattedPointListStats), new Grasshopper.Kernel.Data.GH_Path(pointListIndex));
                        }
                        
                        // Locations can be an object or array depending on the JSON structure
                        if (pointList != null && pointList["Locations"] != null)
                        {
                            // Locations may be an object keyed by location name, with PanoIDs
                            // inside each entry, or a plain array matched by index to a PanoIDs
                            // array at point-list level.
                            var locationsToken = pointList["Locations"];
                            
                            // Handle both object and array structures
                            if (locationsToken is JObject locations)
                            {
                                // Object structure
                                int locationIndex = 0;
                                // Property order decides the location index, so the first property
                                // in the JSON becomes branch {n;0}.
                                foreach (var locationProp in locations.Properties())
                                {
                                    // Every pano ID of one location is appended to this single
                                    // branch, so a branch can hold several panoramas.
                                    var currentPath = new Grasshopper.Kernel.Data.GH_Path(pointListIndex, locationIndex);
                                    var location = locationProp.Value as JObject;
                                    
                                    // Extract Location-level statistics (at path [pointListIndex, locationIndex])
                                    if (location["Statistics"] != null)
                                    {
                                        var locationStats = location["Statistics"];
                                        string formattedLocationStats = FormatStatistics(locationStats, "Location: " + locationProp.Name);
                                        statisticsTree.Append(new GH_String(formattedLocationStats), currentPath);
                                    }
                                    
                                    if (location != null && location["PanoIDs"] != null)
                                    {
                                        var panoIDs = location["PanoIDs"] as JArray;
                                        if (panoIDs != null)
                                        {
                                            foreach (var panoID in panoIDs)
                                            {
                                                // The location's property name is passed on as a
                                                // fallback location for when the metadata file has
                                                // none.
                                                string id = panoID.ToString();
                                                // Use the location key name as coordinates for reference
                                                ProcessPanoIDWithMetadata(id, locationProp.Name, baseDirectory, currentPath, 
                                                    panoIDsTree, sitesTree, locationsTree, elevationsTree, northsTree, datesTree, 
                                                    headingsTree, pitchsTree, rollsTree, copyrightsTree, 
                                                    successesTree, depthmapTree);
                                            }
                                        }
                                    }
                                    
                                    // Increments even for locations without PanoIDs, so branch
                                    // indices always follow property order.
                                    locationIndex++;
                                }
                            }
                            else if (locationsToken is JArray locationsArray)
                            {
                                // Array structure - each element corresponds to a PanoID
                                var panoIDs = pointList["PanoIDs"] as JArray;
                                if (panoIDs != null)
                                {
                                    // Only pairs up to the shorter list; 5 locations and 3 pano
                                    // IDs give 3 pairs, and the extra locations are ignored.
                                    int maxElements = Math.Min(locationsArray.Count, panoIDs.Count);
                                    
                                    for (int i = 0; i < maxElements; i++)
                                    {
                                        // Each location/pano pair gets its own branch {n;i},
                                        // unlike the object form, where a location can hold
                                        // several panoramas.
                                        var currentPath = new Grasshopper.Kernel.Data.GH_Path(pointListIndex, i);
                                        // The serialized location token is used as the fallback
                                        // location text.
                                        var locationCoords = locationsArray[i].ToString();
                                        var panoID = panoIDs[i].ToString();
                                        
                                        ProcessPanoIDWithMetadata(panoID, locationCoords, baseDirectory, currentPath,
                                            panoIDsTree, sitesTree, locationsTree, elevationsTree, northsTree, datesTree,
                                            headingsTree, pitchsTree, rollsTree, copyrightsTree,
                                            successesTree, depthmapTree);
                                    }
                                }
                            }
                        }

                        // Advances for every point-list property, including ones skipped for
                        // lacking Locations, so the numbering matches property order.
                        pointListIndex++;
                    }
                }
            }
            else if (jsonData["pano_id"] != null)
            {
                // Single panorama object
                if (filterIncompleteMetadata && !IsMetadataComplete(jsonData))
                {
                    // No output but record that this panorama was filtered
                    DA.SetDataTree(0, new GH_Structure<GH_String>());
                    DA.SetDataTree(1, new GH_Structure<GH_String>());
                    DA.SetDataTree(2, new GH_Structure<GH_String>());
                    DA.SetDataTree(3, new GH_Structure<GH_Time>());
                    DA.SetDataTree(4, new GH_Structure<GH_Number>());
                    DA.SetDataTree(5, new GH_Structure<GH_Number>());
                    DA.SetDataTree(6, new GH_Structure<GH_Number>());
                    DA.SetDataTree(7, new GH_Structure<GH_Number>());
                    DA.SetDataTree(8, new GH_Structure<GH_Number>());
                    DA.SetDataTree(9, new GH_Structure<GH_String>());
                    DA.SetDataTree(10, new GH_Structure<GH_String>());
                    DA.SetDataTree(11, new GH_Structure<GH_Boolean>());
                    DA.SetDataTree(12, new GH_Structure<GH_String>());
                    return;
                }

                // A single panorama always goes to branch {0}.
                var path = new Grasshopper.Kernel.Data.GH_Path(0);
                
                // Use the pano_id as identifier
                string locationCoords = jsonData["pano_id"]?.ToString() ?? "";
                // The object itself is the metadata source here; no separate metadata file is
                // read.
                AddPanoramaDataToTree(locationCoords, jsonData, "", path, 
                    panoIDsTree, sitesTree, locationsTree, elevationsTree, northsTree, datesTree,
                    headingsTree, pitchsTree, rollsTree, copyrightsTree, 
                    successesTree, depthmapTree, baseDirectory);
            }
            else if (jsonData["panoramas"] != null)
            {
                // Multiple panoramas
                var panoramas = jsonData["panoramas"] as JArray;
                if (panoramas != null)
                {
                    // Counts only kept panoramas, so branches stay contiguous: for A, B
                    // (incomplete), C, only A and C are kept and they go to {0} and {1}.
                    int index = 0;
                    foreach (var pano in panoramas)
                    {
                        var path = new Grasshopper.Kernel.Data.GH_Path(index);
                        
                        // Use the pano_id as identifier
                        string locationCoords = pano["pano_id"]?.ToString() ?? "";
                        
                        // Apply metadata filtering
                        if (!filterIncompleteMetadata || IsMetadataComplete(pano))
                        {
                            // Each kept panorama goes to its own branch, read from the array item
                            // itself.
                            AddPanoramaDataToTree(locationCoords, pano, "", path, 
                                panoIDsTree, sitesTree, locationsTree, elevationsTree, northsTree, datesTree,
                                headingsTree, pitchsTree, rollsTree, copyrightsTree, 
                                successesTree, depthmapTree, baseDirectory);
                            // Incremented inside the filter check so that dropped items leave no
                            // empty branch.
                            index++;
                        }
                    }
                }
            }

            // Set outputs
            DA.SetDataTree(0, panoIDsTree);
            DA.SetDataTree(1, locationsTree);
            DA.SetDataTree(2, sitesTree);
            DA.SetDataTree(3, datesTree);
            DA.SetDataTree(4, elevationsTree);
            DA.SetDataTree(5, northsTree);
            DA.SetDataTree(6, headingsTree);
            DA.SetDataTree(7, pitchsTree);
            DA.SetDataTree(8, rollsTree);
            DA.SetDataTree(9, depthmapTree);
            DA.SetDataTree(10, copyrightsTree);
            DA.SetDataTree(11, successesTree);
            // Statistics is filled only by the nested point-list layout; the other layouts leave
            // it empty.
            DA.SetDataTree(12, statisticsTree);
        }

        // Format statistics for display
        private string FormatStatistics(JToken stats, string label)
        {
            // A missing statistics token gives an empty string rather than a header with no lines.
            if (stats == null) return "";
            
            var lines = new List<string>();
            // Every block starts with a header line carrying the label.
            lines.Add($"=== {label} ===");
            
            // Only direct properties are listed. If stats is an array or a plain value, nothing
            // matches and only the header is returned.
            foreach (var stat in stats.Children<JProperty>())
            {
                // One level of nesting is indented; for {"count":3,"by":{"a":1}} with label Global
                // this gives "=== Global ===", "count: 3", "by:", "  a: 1". Deeper values are
                // printed as JSON text.
                if (stat.Value is JObject statObj)
                {
                    lines.Add($"{stat.Name}:");
                    foreach (var prop in statObj.Children<JProperty>())
                    {
                        lines.Add($"  {prop.Name}: {prop.Value}");
                    }
                }
                else
                {
                    lines.Add($"{stat.Name}: {stat.Value}");
                }
            }
            
            // Lines are joined with a bare newline so the whole block is one string item in the
            // tree.
            return string.Join("\n", lines);
        }

        // Process a single panorama for SDI mode
        private void ProcessSinglePanorama(JToken item, string baseDirectory, Grasshopper.Kernel.Data.GH_Path path,
            GH_Structure<GH_String> panoIDsTree, GH_Structure<GH_String> sitesTree, GH_Structure<GH_String> locationsTree,
            GH_Structure<GH_Number> elevationsTree, GH_Structure<GH_Number> northsTree, GH_Structure<GH_Time> datesTree,
            GH_Structure<GH_Number> headingsTree, GH_Structure<GH_Number> pitchsTree, GH_Structure<GH_Number> rollsTree,
            GH_Structure<GH_String> copyrightsTree, GH_Structure<GH_Boolean> successesTree, GH_Structure<GH_String> depthmapTree)
        {
            // Takes the "pano_id" key first and "id" second, and falls back to an empty string if
            // neither is present.
            string panoId = item["pano_id"]?.ToString() ?? item["id"]?.ToString() ?? "";
            
            // Try to get metadata from file using only pano_id
            if (!string.IsNullOrEmpty(panoId) && !string.IsNullOrEmpty(baseDirectory))
            {
                // With both an ID and a folder available, the separate metadata file is preferred
                // over the item's own fields.
                ProcessPanoIDWithMetadata(panoId, "", baseDirectory, path, 
                    panoIDsTree, sitesTree, locationsTree, elevationsTree, northsTree, datesTree,
                    headingsTree, pitchsTree, rollsTree, copyrightsTree, 
                    successesTree, depthmapTree);
            }
            else
            {
                // Use data from JSON if no file metadata available
                AddPanoramaDataToTree(panoId, item, "", path, 
                    panoIDsTree, sitesTree, locationsTree, elevationsTree, northsTree, datesTree,
                    headingsTree, pitchsTree, rollsTree, copyrightsTree, 
                    successesTree, depthmapTree, baseDirectory);
            }
        }

        // Process a PanoID and look for metadata file
        private void ProcessPanoIDWithMetadata(string panoId, string locationCoords, string baseDirectory, Grasshopper.Kernel.Data.GH_Path path,
            GH_Structure<GH_String> panoIDsTree, GH_Structure<GH_String> sitesTree, GH_Structure<GH_String> locationsTree,
            GH_Structure<GH_Number> elevationsTree, GH_Structure<GH_Number> northsTree, GH_Structure<GH_Time> datesTree,
            GH_Structure<GH_Number> headingsTree, GH_Structure<GH_Number> pitchsTree, GH_Structure<GH_Number> rollsTree,
            GH_Structure<GH_String> copyrightsTree, GH_Structure<GH_Boolean> successesTree, GH_Structure<GH_String> depthmapTree)
        {
            // For pano ID "abc" in folder "dir", this looks for "dir/abc_metadata.json".
            string metadataPath = System.IO.Path.Combine(baseDirectory, $"{panoId}_metadata.json");
            
            // If filter is enabled, only output data if metadata file exists
            if (filterMissingFiles && !System.IO.File.Exists(metadataPath))
            {
                // A skipped panorama adds nothing to any tree, so its branch can be shorter or
                // missing entirely.
                return; // Skip this panorama completely
            }
            
            // Checked again because, with the filter off, a missing file still has to produce
            // placeholder values below.
            if (System.IO.File.Exists(metadataPath))
            {
                try
                {
                    string metadataJson = System.IO.File.ReadAllText(metadataPath);
                    // Non-object or malformed content throws here and goes to the catch.
                    JObject metadata = JObject.Parse(metadataJson);
                    
                    // Apply metadata completeness filter
                    if (filterIncompleteMetadata && !IsMetadataComplete(metadata))
                    {
                        // A metadata file that exists but is incomplete is dropped completely; no
                        // placeholder values are added.
                        return; // Skip this panorama due to incomplete metadata
                    }
                    
                    // locationCoords is used as the location only when the metadata has no
                    // "location" key.
                    AddPanoramaDataToTree(panoId, metadata, locationCoords, path, panoIDsTree, sitesTree, locationsTree,
                        elevationsTree, northsTree, datesTree, headingsTree, pitchsTree, rollsTree,
                        copyrightsTree, successesTree, depthmapTree, baseDirectory);
                }
                catch (Exception)
                {
                    // An unreadable or invalid metadata file is dropped when filtering missing
                    // files, and gets placeholder values otherwise.
                    if (!filterMissingFiles)
                    {
                        // If we can't read metadata but not filtering, add panoID with empty data
                        AddDefaultPanoramaDataToTree(panoId, locationCoords, path, panoIDsTree, sitesTree, locationsTree,
                            elevationsTree, northsTree, datesTree, headingsTree, pitchsTree, rollsTree,
                            copyrightsTree, successesTree, depthmapTree, baseDirectory);
                    }
                }
            }
            else
            {
                // Missing file with filtering off: the pano ID still appears, with default values
                // in every other tree.
                if (!filterMissingFiles)
                {
                    // If no metadata file exists but not filtering, add panoID with empty data
                    AddDefaultPanoramaDataToTree(panoId, locationCoords, path, panoIDsTree, sitesTree, locationsTree,
                        elevationsTree, northsTree, datesTree, headingsTree, pitchsTree, rollsTree,
                        copyrightsTree, successesTree, depthmapTree, baseDirectory);
                }
            }
        }

        // Reusable method to add panorama data to the output trees
        private void AddPanoramaDataToTree(string panoId, JToken metadata, string locationCoords, Grasshopper.Kernel.Data.GH_Path path, 
            GH_Structure<GH_String> panoIDsTree, GH_Structure<GH_String> sitesTree, GH_Structure<GH_String> locationsTree,
            GH_Structure<GH_Number> elevationsTree, GH_Structure<GH_Number> northsTree, GH_Structure<GH_Time> datesTree,
            GH_Structure<GH_Number> headingsTree, GH_Structure<GH_Number> pitchsTree, GH_Structure<GH_Number> rollsTree,
            GH_Structure<GH_String> copyrightsTree, GH_Structure<GH_Boolean> successesTree, 
            GH_Structure<GH_String> depthmapTree, string baseDirectory)
        {
            // Extract data from metadata or use defaults
            string retrievedPanoID = metadata["pano_id"]?.ToString() ?? panoId;
            // Missing string fields become empty strings instead of null items.
            string site = metadata["site"]?.ToString() ?? "";
            // Falls back to the caller's location text, such as a location key name or an array
            // coordinate.
            string metadataLocation = metadata["location"]?.ToString() ?? locationCoords;
            
            // Parse numeric values safely
            double elevation = 0;
            // TryParse sets the value to 0 when parsing fails, so a non-numeric elevation quietly
            // becomes 0.
            double.TryParse(metadata["elevation"]?.ToString() ?? "0", out elevation);
            
            double north = 0;
            double.TryParse(metadata["north"]?.ToString() ?? "0", out north);
            
            string dateString = metadata["date"]?.ToString() ?? "";
            // DateTime.Now is the value used when the date is missing or does not match the
            // expected format.
            DateTime date = DateTime.Now;
            try
            {
                // Parse MM/yyyy format and use middle of month
                DateTime parsed = DateTime.ParseExact(dateString, "MM/yyyy", null);
                // Picks the middle of the month: 31 days gives 31/2+1 = 16, 30 gives 16, 29 gives
                // 15, and 28 gives 15.
                int middleDay = DateTime.DaysInMonth(parsed.Year, parsed.Month) / 2 + 1;
                date = new DateTime(parsed.Year, parsed.Month, middleDay);
            }
            catch { }
            
            double heading = 0;
            double.TryParse(metadata["heading"]?.ToString() ?? "0", out heading);
            
            double pitch = 0;
            double.TryParse(metadata["pitch"]?.ToString() ?? "0", out pitch);
            
            double roll = 0;
            double.TryParse(metadata["roll"]?.ToString() ?? "0", out roll);
            
            string copyright = metadata["copyright"]?.ToString() ?? "";
            // A missing key means false; a value that cannot be converted to bool throws out of
            // this method.
            bool success = metadata["success"] != null && metadata["success"].Value<bool>();
            
            // Handle depthmap
            string depthmapPath = "";
            // Depthmap lookup needs both a folder and an ID; otherwise the depthmap item is an
            // empty string.
            if (!string.IsNullOrEmpty(baseDirectory) && !string.IsNullOrEmpty(panoId))
            {
                // For ID "abc" this checks for "abc_Depthmap.bin" in the same folder.
                string potentialDepthmapPath = System.IO.Path.Combine(baseDirectory, $"{panoId}_Depthmap.bin");
                if (System.IO.File.Exists(potentialDepthmapPath))
                {
                    depthmapPath = potentialDepthmapPath;
                }
            }

            // Add to outputs
            panoIDsTree.Append(new GH_String(retrievedPanoID), path);
            sitesTree.Append(new GH_String(site), path);
            locationsTree.Append(new GH_String(metadataLocation), path);
            elevationsTree.Append(new GH_Number(elevation), path);
            northsTree.Append(new GH_Number(north), path);
            datesTree.Append(new GH_Time(date), path);
            headingsTree.Append(new GH_Number(heading), path);
            pitchsTree.Append(new GH_Number(pitch), path);
            rollsTree.Append(new GH_Number(roll), path);
            copyrightsTree.Append(new GH_String(copyright), path);
            successesTree.Append(new GH_Boolean(success), path);
            depthmapTree.Append(new GH_String(depthmapPath), path);
        }

        // Add default data when no metadata is available
        private void AddDefaultPanoramaDataToTree(string panoId, string locationCoords, Grasshopper.Kernel.Data.GH_Path path, 
            GH_Structure<GH_String> panoIDsTree, GH_Structure<GH_String> sitesTree, GH_Structure<GH_String> locationsTree,
            GH_Structure<GH_Number> elevationsTree, GH_Structure<GH_Number> northsTree, GH_Structure<GH_Time> datesTree,
            GH_Structure<GH_Number> headingsTree, GH_Structure<GH_Number> pitchsTree, GH_Structure<GH_Number> rollsTree,
            GH_Structure<GH_String> copyrightsTree, GH_Structure<GH_Boolean> successesTree, 
            GH_Structure<GH_String> depthmapTree, string baseDirectory)
        {
            // Placeholder record: the same 12 trees with empty strings, zeros, the current time
            // and success false, so the indices still line up.
            panoIDsTree.Append(new GH_String(panoId), path);
            sitesTree.Append(new GH_String(""), path);
            locationsTree.Append(new GH_String(locationCoords), path);
            elevationsTree.Append(new GH_Number(0), path);
            northsTree.Append(new GH_Number(0), path);
            datesTree.Append(new GH_Time(DateTime.Now), path);
            headingsTree.Append(new GH_Number(0), path);
            pitchsTree.Append(new GH_Number(0), path);
            rollsTree.Append(new GH_Number(0), path);
            copyrightsTree.Append(new GH_String(""), path);
            successesTree.Append(new GH_Boolean(false), path);
            
            // Still check for depthmap
            string depthmapPath = "";
            // The depthmap is still looked up because it does not depend on the metadata file.
            if (!string.IsNullOrEmpty(baseDirectory) && !string.IsNullOrEmpty(panoId))
            {
                string potentialDepthmapPath = System.IO.Path.Combine(baseDirectory, $"{panoId}_Depthmap.bin");
                if (System.IO.File.Exists(potentialDepthmapPath))
                {
                    depthmapPath = potentialDepthmapPath;
                }
            }
            // Appended last so this output gets its item just like the other eleven.
            depthmapTree.Append(new GH_String(depthmapPath), path);
        }

        // Handle deserialize mode with dynamic parameters
        private void HandleDeserializeMode(JObject jsonData, IGH_DataAccess DA)
        {
            // Solo recalcular esquema en la primera iteración
            if (DA.Iteration == 0)
            {
                // Runs on the first iteration only and reads every value on the input across all
                // branches, so the schema is the union of all inputs' top-level keys.
                var parsedObjects = Params.Input[0]
                    .VolatileData.AllData(true)
                    .OfType<GH_String>()
                    .Select(s => DeserializeToObject(s.Value))
                    .Where(obj => obj != null);

                // With no parseable object there is no schema to build, and this iteration
                // produces no output.
                if (!parsedObjects.Any()) return;

                // Collects top-level properties only; nested objects do not add outputs.
                var detectedKeys = parsedObjects
                    .SelectMany(d => d.Children())
                    .OfType<JProperty>()
                    .ToList();

                // Rebuilt from scratch each time; the first occurrence fixes the type. For
                // {"a":1,"b":[2]} and {"b":3,"c":"x"} this gives a: JValue, b: JArray, c: JValue.
                uniqueChildProperties.Clear();
                foreach (var p in detectedKeys)
                    if (!uniqueChildProperties.ContainsKey(p.Name))
                        uniqueChildProperties.Add(p.Name, p.Value.GetType());

                // Key order matters here, so the same keys in another order count as a change.
                var newKeys = uniqueChildProperties.Keys.ToList();
                if (!newKeys.SequenceEqual(currentJsonKeys))
                {
                    currentJsonKeys = newKeys.ToList();

                    // Locked components keep their outputs even when the keys change; the values
                    // are then matched by name below.
                    if (OutputMismatch() && !structureLocked)
                    {
                        // Output changes are not allowed during a solution, so the rebuild is
                        // scheduled and runs before the next one.
                        OnPingDocument()?.ScheduleSolution(5, _ =>
                            AutoCreateDeserializeOutputs(false));
                        // This iteration writes nothing; the rebuild expires the component, which
                        // then solves again with the new outputs.
                        return; // recontamos en la siguiente iteración
                    }
                }
            }
            
            // Reached when iteration 0 found no keys or when earlier detection left the cache
            // empty.
            if (uniqueChildProperties.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid JSON properties found");
                return;
            }

            // Assign JSON values to output groups
            var jsonProperties = jsonData.Children().ToList();
            for (int i = 0; i < jsonProperties.Count; i++)
            {
                var token = jsonProperties[i];
                if (token is JProperty property)
                {
                    // Find the corresponding output parameter by name
                    var outputParam = Params.Output.FirstOrDefault(p => p.Name == property.Name);
                    if (outputParam != null)
                    {
                        // Index of the matched output, which DA needs in order to write to it.
                        int outputIndex = Params.Output.IndexOf(outputParam);
                        if (outputIndex >= 0)
                        {
                            // Handle arrays by creating a list
                            if (property.Value is JArray array)
                            {
                                // Each array element is unwrapped on its own, so [1,"a",{}]
                                // becomes a list of a long, a string and a JObject.
                                var arrayList = array.Select(t => ConvertJTokenToValue(t)).ToList();
                                SetDataListSafely(DA, outputIndex, arrayList);
                            }
                            else
                            {
                                // Handle single values
                                object singleValue = ConvertJTokenToValue(property.Value);
                                // Objects stay as JObject instances; plain values are unwrapped to
                                // .NET values.
                                SetDataSafely(DA, outputIndex, singleValue);
                            }
                        }
                    }
                }
            }
        }

        private void HandleArrayDeserialization(JArray jsonArray, IGH_DataAccess DA)
        {
            // Para arrays, crear outputs dinámicamente basado en el número de elementos
            if (DA.Iteration == 0)
            {
                // Detectar el número máximo de elementos en los arrays
                var allArrays = Params.Input[0].VolatileData.AllData(true)
                    .OfType<GH_String>()
                    .Select(s => DeserializeToArray(s.Value))
                    .Where(arr => arr != null)
                    .ToList();

                // No arrays on any input means no outputs can be sized.
                if (!allArrays.Any()) return;

                // Encontrar el array con más elementos
                int maxElements = allArrays.Max(arr => arr.Count);

                // Crear outputs dinámicos para cada elemento del array
                uniqueChildProperties.Clear();
                for (int i = 0; i < maxElements; i++)
                {
                    string outputName = $"Array_{i}";
                    // The JValue type makes every element output use item access when
                    // VariableParameterMaintenance runs.
                    uniqueChildProperties[outputName] = typeof(JValue);
                }

                var newKeys = uniqueChildProperties.Keys.ToList();
                // Only a change in element count gives new keys and can trigger a rebuild.
                if (!newKeys.SequenceEqual(currentJsonKeys))
                {
                    currentJsonKeys = newKeys.ToList();
                    
                    if (OutputMismatch() && !structureLocked)
                    {
                        // Rebuilds outputs outside the current solution and returns, so no values
                        // are written until the next solve.
                        OnPingDocument().ScheduleSolution(5, _ => AutoCreateArrayOutputs(maxElements));
                        return;
                    }
                }
            }

            // Asignar campo específico a cada output basado en su índice
            for (int i = 0; i < Math.Min(jsonArray.Count, Params.Output.Count); i++)
            {
                var token = jsonArray[i];
                // Check if the token is a complex type (JObject/JArray) that should be serialized
                if (token is JObject || token is JArray)
                {
                    // For complex objects, serialize back to JSON string to preserve the full structure
                    string jsonString = JsonConvert.SerializeObject(token, Formatting.None);
                    SetDataSafely(DA, i, jsonString);
                }
                else if (token is JValue value)
                {
                    // For simple values, output the raw value
                    SetDataSafely(DA, i, value.Value);
                }
                else
                {
                    // Fallback for any other JToken types
                    SetDataSafely(DA, i, token.ToString());
                }
            }
        }

        // Manejar deserialización específica de arrays
        private JArray DeserializeToArray(string json)
        {
            try
            {
                // Same path-or-text rule as SolveInstance: an existing file's contents replace the
                // string.
                if (System.IO.File.Exists(json))
                {
                    json = System.IO.File.ReadAllText(json);
                }

                var token = JToken.Parse(json);
                // Valid JSON that is not an array gives null, so it is filtered out of the array
                // scan.
                return token as JArray;
            }
            catch
            {
                // Unreadable files and malformed JSON also give null instead of throwing.
                return null;
            }
        }

        // Crear outputs dinámicos para arrays
        private void AutoCreateArrayOutputs(int count)
        {
            // Lets the user undo the output rebuild in one step.
            RecordUndoEvent("Update Array Outputs");
            
            // Disconnect excess outputs
            if (Params.Output.Count > count)
            {
                for (int i = Params.Output.Count - 1; i >= count; i--)
                {
                    var excessParam = Params.Output[i];
                    if (excessParam != null)
                    {
                        while (excessParam.Recipients.Count > 0)
                        {
                            // RemoveSource shrinks Recipients, so index 0 is always the next
                            // remaining wire.
                            excessParam.Recipients[0].RemoveSource(excessParam);
                        }
                    }
                }
            }

            // Remove all existing outputs
            while (Params.Output.Count > 0)
            {
                // Removes every output, including those within the new count, so all outputs are
                // recreated fresh.
                Params.UnregisterOutputParameter(Params.Output[Params.Output.Count - 1]);
            }
            
            // Add outputs for array elements
            for (int i = 0; i < count; i++)
            {
                // Generic item outputs, because each one carries a single element of any JSON
                // type.
                var param = new Param_GenericObject
                {
                    Name = $"Array_{i}",
                    NickName = $"[{i}]",
                    Description = $"Array element at index {i}",
                    Access = GH_ParamAccess.item
                };
                // Registered in index order, so output i corresponds to element i.
                Params.RegisterOutputParam(param);
            }
            
            // Notifies the canvas of the new layout before recomputing.
            Params.OnParametersChanged();
            // Recomputes at once so the new outputs are filled.
            ExpireSolution(true);
        }

        // Helper method to deserialize JSON 
        private JObject DeserializeToObject(string json)
        {
            // Any failure gives null, so one bad input cannot stop schema detection.
            try
            {
                // Check if json is a file path and read content if so
                if (System.IO.File.Exists(json))
                {
                    // A string that names an existing file is replaced by that file's contents.
                    json = System.IO.File.ReadAllText(json);
                }

                // Untyped deserialization gives a JObject or JArray for JSON containers.
                object obj = JsonConvert.DeserializeObject(json);
                if (obj is JObject) return obj as JObject;
                else if (obj is JArray array) return new JObject() { { "array", array } };
                // Reached for scalars; "null" gives null, and other scalars throw and return null
                // through the catch.
                return JsonConvert.DeserializeObject<JObject>(json);
            }
            catch
            {
                return null;
            }
        }

        // Convert JToken to appropriate .NET type
        private object ConvertJTokenToValue(JToken token)
        {
            // Plain values are unwrapped, so 3 becomes a long (Json.NET reads integers as Int64)
            // and "x" becomes a string.
            if (token is JValue jValue)
            {
                // A JSON null unwraps to a .NET null.
                return jValue.Value;
            }
            
            // For complex types, return as is
            return token;
        }

        // Check if output structure needs to be updated
        private bool OutputMismatch()
        {
            // A different count is a mismatch straight away, for example two keys against three
            // outputs.
            if (uniqueChildProperties.Count != Params.Output.Count) return true;
            foreach (string name in uniqueChildProperties.Keys)
            {
                // Compared by name only, so keys {a,b} against outputs {b,a} match, while {a,c}
                // does not.
                if (!Params.Output.Any(p => p.Name == name)) return true;
            }
            return false;
        }

        // Safe method to set data regardless of tree/item access
        private void SetDataSafely(IGH_DataAccess DA, int index, object data)
        {
            // Writes to indices that do not exist on the current layout are ignored, so a handler
            // can run before outputs are rebuilt.
            if (index >= 0 && index < Params.Output.Count)
            {
                try
                {
                    // A failed write is swallowed, so that output keeps no value for this
                    // iteration.
                    DA.SetData(index, data);
                }
                catch
                {
                    // Silently handle any data assignment errors
                    // This prevents the component from breaking during solving
                }
            }
        }

        // Safe method to set data list
        private void SetDataListSafely<T>(IGH_DataAccess DA, int index, List<T> data)
        {
            // Same bounds check as SetDataSafely, used for list-access outputs.
            if (index >= 0 && index < Params.Output.Count)
            {
                try
                {
                    // Writing a list to an output that does not accept one fails here, and the
                    // error is swallowed.
                    DA.SetDataList(index, data);
                }
                catch
                {
                    // Silently handle any data assignment errors
                    // This prevents the component from breaking during solving
                }
            }
        }

        // Clear all outputs
        private void ClearAllOutputs(IGH_DataAccess DA)
        {
            for (int i = 0; i < Params.Output.Count; i++)
            {
                try
                {
                    // Sets every current output to null; outputs added later are untouched.
                    DA.SetData(i, null);
                }
                catch
                {
                    // Silently handle any data clearing errors
                }
            }
        }
        #endregion

        #region Custom UI
        // This region overrides the typical component layout
        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Keeps the standard Grasshopper menu entries above the custom ones.
            base.AppendAdditionalMenuItems(menu);

            // Radio button de modo - agrupa los tres modos como radio buttons
            var modeNormal = new ToolStripMenuItem("Read as text") { 
                Checked = !useSDI && !useDeserialize
            };
            modeNormal.Click += ToggleNormalMode;
            menu.Items.Add(modeNormal);

            var modeDeserialize = new ToolStripMenuItem("Read and deserialize") { 
                Checked = useDeserialize
            };
            modeDeserialize.Click += ToggleDeserializeMode;
            menu.Items.Add(modeDeserialize);

            var modeSDI = new ToolStripMenuItem("Read panorama metadata") { 
                Checked = useSDI
            };
            modeSDI.Click += ToggleSDIMode;
            menu.Items.Add(modeSDI);

            // Separador y opciones adicionales
            menu.Items.Add(new ToolStripSeparator());

            // Filter options
            var filterFilesItem = new ToolStripMenuItem("Remove missing files") { 
                Checked = filterMissingFiles,
                Enabled = true
            };
            filterFilesItem.Click += ToggleFilterMissingFiles;
            menu.Items.Add(filterFilesItem);

            // Greyed out outside panorama mode, where the flag has no effect.
            var filterMetadataItem = new ToolStripMenuItem("Remove incomplete metadata") { 
                Checked = filterIncompleteMetadata,
                Enabled = useSDI // Only enabled for SDI mode
            };
            filterMetadataItem.Click += ToggleFilterIncompleteMetadata;
            menu.Items.Add(filterMetadataItem);

            menu.Items.Add(new ToolStripSeparator());

            // Lock and match only for deserialize mode
            if (useDeserialize)
            {
                var lockItem = new ToolStripMenuItem("Lock Outputs") { Checked = structureLocked };
                lockItem.Click += ToggleLockOutputs;
                menu.Items.Add(lockItem);

                var forceMatch = new ToolStripMenuItem("Match Outputs");
                forceMatch.Click += ForceMatchOutputs;
                menu.Items.Add(forceMatch);
            }
        }

        // Toggle normal mode
        private void ToggleNormalMode(object sender, EventArgs e)
        {
            // Does nothing if already in text mode; otherwise it clears the caches so a later
            // switch back starts fresh.
            if (useSDI || useDeserialize)
            {
                useSDI = false;
                useDeserialize = false;
                structureLocked = false;
                currentJsonKeys.Clear();
                uniqueChildProperties.Clear();
                ChangeToStandardMode();
            }
        }

        // Toggle SDI mode
        private void ToggleSDIMode(object sender, EventArgs e)
        {
            // Entering panorama mode clears the deserialize caches and builds its 13 fixed
            // outputs.
            if (!useSDI)
            {
                useSDI = true;
                useDeserialize = false;
                structureLocked = false;
                currentJsonKeys.Clear();
                uniqueChildProperties.Clear();
                ChangeToSDIMode();
            }
            else
            {
                // Clicking the checked item again switches back to text mode.
                useSDI = false;
                ChangeToStandardMode();
            }
        }

        // Toggle deserialize mode
        private void ToggleDeserializeMode(object sender, EventArgs e)
        {
            // Entering deserialize mode first collapses to one output; the next solve detects keys
            // and schedules the rebuild.
            if (!useDeserialize)
            {
                useDeserialize = true;
                useSDI = false;
                ChangeToStandardMode(); // Reset first to single output
            }
            else
            {
                // Leaving deserialize mode clears the lock and caches and returns to text mode.
                useDeserialize = false;
                structureLocked = false;
                currentJsonKeys.Clear();
                uniqueChildProperties.Clear();
                ChangeToStandardMode();
            }
        }

        // Toggle lock outputs
        private void ToggleLockOutputs(object sender, EventArgs e)
        {
            // Only flips the flag; nothing is recomputed until the next solve.
            structureLocked = !structureLocked;
        }

        // Toggle filter missing files
        private void ToggleFilterMissingFiles(object sender, EventArgs e)
        {
            // Re-solves at once so the filter change shows up in the outputs.
            filterMissingFiles = !filterMissingFiles;
            ExpireSolution(true);
        }

        // Toggle filter incomplete metadata
        private void ToggleFilterIncompleteMetadata(object sender, EventArgs e)
        {
            // Same: re-solves so that incomplete panoramas appear or disappear at once.
            filterIncompleteMetadata = !filterIncompleteMetadata;
            ExpireSolution(true);
        }

        // Force match outputs
        private void ForceMatchOutputs(object sender, EventArgs e)
        {
            if (useDeserialize)
            {
                // Rebuilds from the cached keys even when locked; AutoCreateDeserializeOutputs
                // still does nothing if the outputs already match.
                AutoCreateDeserializeOutputs(true);
            }
        }

        // Change component to standard mode (single output)
        private void ChangeToStandardMode()
        {
            // Makes the mode switch undoable.
            RecordUndoEvent("Change to Standard Mode");

            // Remove all outputs except the first one
            while (Params.Output.Count > 1)
            {
                // Removes from the end, keeping output 0 and its wires.
                Params.UnregisterOutputParameter(Params.Output[Params.Output.Count - 1]);
            }

            // Configure the remaining output
            if (Params.Output.Count == 0)
            {
                // A string output is created only when no output is left.
                Params.RegisterOutputParam(new Param_String
                {
                    Name = "Data",
                    NickName = "Data",
                    Description = "Full JSON data as text.",
                    Access = GH_ParamAccess.item
                });
            }
            else
            {
                // An existing first output keeps its type and access; only its labels change.
                // After panorama mode it stays the tree-access "Pano ID" parameter under the new
                // name.
                Params.Output[0].Name = "Data";
                Params.Output[0].NickName = "Data";
                Params.Output[0].Description = "Full JSON data as text.";
            }

            // Notifies the canvas of the layout change, then recomputes.
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        // Change component to SDI mode with predefined outputs
        private void ChangeToSDIMode()
        {
            // Makes the switch to panorama mode undoable.
            RecordUndoEvent("Change to SDI Mode");

            // Clear existing outputs
            while (Params.Output.Count > 0)
            {
                // Every output is removed, so any wires to earlier outputs are lost.
                Params.UnregisterOutputParameter(Params.Output[Params.Output.Count - 1]);
            }

            // Add SDI outputs according to StreetDataInsight
            Params.RegisterOutputParam(new Param_String
            {
                Name = "Pano ID",
                NickName = "Pano ID",
                Description = "Unique identifier for each Google Street View panorama.",
                Access = GH_ParamAccess.tree
            });

            // Registration order sets the output indices that HandleSDIMode writes to with
            // SetDataTree; changing the order means changing both places.
            Params.RegisterOutputParam(new Param_String
            {
                Name = "Location",
                NickName = "Location",
                Description = "Geographic coordinates of the panorama in the format \"lat,lon\".",
                Access = GH_ParamAccess.tree
            });

            Params.RegisterOutputParam(new Param_String
            {
                Name = "Site",
                NickName = "Site",
                Description = "Name of the place associated with the panorama.",
                Access = GH_ParamAccess.tree
            });

            // Time output that receives the mid-month dates from AddPanoramaDataToTree.
            Params.RegisterOutputParam(new Param_Time
            {
                Name = "Date",
                NickName = "Date",
                Description = "Capture date of the panorama, as DateTime, using the middle of the month if day is not available.",
                Access = GH_ParamAccess.tree
            });

            // The five number outputs, from Elevation to Roll, follow in the same order as indices
            // 4 to 8.
            Params.RegisterOutputParam(new Param_Number
            {
                Name = "Elevation",
                NickName = "Elevation",
                Description = "Elevation of the panorama above sea level, in meters.",
                Access = GH_ParamAccess.tree
            });

            Params.RegisterOutputParam(new Param_Number
            {
                Name = "North",
                NickName = "North",
                Description = "Geographic north direction in the panorama.",
                Access = GH_ParamAccess.tree
            });

            Params.RegisterOutputParam(new Param_Number
            {
                Name = "Heading",
                NickName = "Heading",
                Description = "Camera yaw angle in degrees, measured clockwise from geographic north.",
                Access = GH_ParamAccess.tree
            });

            Params.RegisterOutputParam(new Param_Number
            {
                Name = "Pitch",
                NickName = "Pitch",
                Description = "Vertical rotation of the camera in degrees.",
                Access = GH_ParamAccess.tree
            });

            Params.RegisterOutputParam(new Param_Number
            {
                Name = "Roll",
                NickName = "Roll",
                Description = "Rotation of the camera around its forward axis, in degrees.",
                Access = GH_ParamAccess.tree
            });

            // File-path type, because each item is either a full depthmap path or an empty string.
            Params.RegisterOutputParam(new Param_FilePath
            {
                Name = "Depth Map",
                NickName = "Depth Map",
                Description = "Path to the depthmap binary file (.bin) associated with each panorama.",
                Access = GH_ParamAccess.tree
            });

            Params.RegisterOutputParam(new Param_String
            {
                Name = "Copyright",
                NickName = "Copyright",
                Description = "Author or source of the panorama.",
                Access = GH_ParamAccess.tree
            });

            // Success is index 11 and receives false for placeholder records.
            Params.RegisterOutputParam(new Param_Boolean
            {
                Name = "Success",
                NickName = "Success",
                Description = "Indicates whether the panorama metadata was retrieved.",
                Access = GH_ParamAccess.tree
            });

            // Last output, index 12; it is filled only for the nested point-list layout.
            Params.RegisterOutputParam(new Param_String
            {
                Name = "Statistics",
                NickName = "Stats",
                Description = "Global statistics, by point list and by location of the query.",
                Access = GH_ParamAccess.tree
            });

            // Redraws the new layout and recomputes.
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        // Auto-create outputs for deserialize mode
        private void AutoCreateDeserializeOutputs(bool recompute)
        {
            // No cached keys means nothing to build from, so the current outputs are kept.
            if (uniqueChildProperties.Count == 0)
                return;

            // Rebuilds only when names or count differ, so Match Outputs does nothing when
            // everything already lines up.
            bool hasMismatch = OutputMismatch();

            if (hasMismatch)
            {
                // Records an undo step only when a rebuild actually happens.
                RecordUndoEvent("Update Deserialize Outputs");

                // Clear existing outputs
                while (Params.Output.Count > 0)
                {
                    // Every output is removed, which also drops all wires.
                    Params.UnregisterOutputParameter(Params.Output[Params.Output.Count - 1]);
                }

                // Create new outputs for each unique JSON property
                foreach (var kvp in uniqueChildProperties)
                {
                    // CreateParameter always returns a generic parameter, so any JSON value type
                    // can flow out.
                    var param = CreateParameter(GH_ParameterSide.Output, Params.Output.Count);
                    param.Name = kvp.Key;
                    param.NickName = kvp.Key;
                    param.Description = $"JSON property: {kvp.Key}";

                    // True only when the first-seen type was JArray, giving list access; objects
                    // and plain values get item access.
                    if (kvp.Value.IsAssignableFrom(typeof(JArray)))
                    {
                        param.Access = GH_ParamAccess.list;
                    }
                    else
                    {
                        param.Access = GH_ParamAccess.item;
                    }

                    // Outputs are registered in dictionary order, which
                    // VariableParameterMaintenance pairs with keys by position.
                    Params.RegisterOutputParam(param);
                }

                Params.OnParametersChanged();
                // Applies names, descriptions, access and the nickname lock again over the new
                // outputs.
                VariableParameterMaintenance();
                
                // Always ExpireSolution when we change the structure
                ExpireSolution(recompute);
            }
        }

        // Check if panorama metadata is complete (has location and other essential data)
        private bool IsMetadataComplete(JToken metadata)
        {
            // Check if essential metadata exists
            bool hasLocation = metadata["location"] != null && !string.IsNullOrWhiteSpace(metadata["location"].ToString());
            // A JSON null or whitespace-only value counts as missing, because its text is blank.
            bool hasDate = metadata["date"] != null && !string.IsNullOrWhiteSpace(metadata["date"].ToString());
            
            // At least location and one other piece of data should be present
            bool hasBasicData = hasLocation && (hasDate || 
                (metadata["elevation"] != null && metadata["elevation"].Type != JTokenType.Null) ||
                (metadata["heading"] != null && metadata["heading"].Type != JTokenType.Null));
                
            // Needs a location plus a date, elevation or heading: {"location":"1,2","heading":90}
            // passes, {"location":"1,2"} fails, and {"date":"07/2019","elevation":3} fails for
            // lack of a location.
            return hasBasicData;
        }

        // Persistence
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Each setting is stored under a fixed key name that Read looks up.
            writer.SetBoolean("UseSDI", useSDI);
            writer.SetBoolean("UseDeserialize", useDeserialize);
            writer.SetBoolean("StructureLocked", structureLocked);
            writer.SetBoolean("FilterMissingFiles", filterMissingFiles);
            writer.SetBoolean("FilterIncompleteMetadata", filterIncompleteMetadata);
            
            // Save JSON keys structure
            writer.SetInt32("JsonKeysCount", currentJsonKeys.Count);
            for (int i = 0; i < currentJsonKeys.Count; i++)
            {
                // Keys are stored as JsonKey_0, JsonKey_1 and so on, after a count, so Read knows
                // how many to fetch.
                writer.SetString($"JsonKey_{i}", currentJsonKeys[i]);
            }
            
            // The base class writes the parameters and the rest of the component state.
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // TryGet leaves a field at its current value when the key is absent, so older files
            // keep the defaults.
            reader.TryGetBoolean("UseSDI", ref useSDI);
            reader.TryGetBoolean("UseDeserialize", ref useDeserialize);
            reader.TryGetBoolean("StructureLocked", ref structureLocked);
            reader.TryGetBoolean("FilterMissingFiles", ref filterMissingFiles);
            reader.TryGetBoolean("FilterIncompleteMetadata", ref filterIncompleteMetadata);
            
            // Load JSON structure
            int keyCount = 0;
            if (reader.TryGetInt32("JsonKeysCount", ref keyCount))
            {
                // The key list is replaced only when a count was saved.
                currentJsonKeys.Clear();
                for (int i = 0; i < keyCount; i++)
                {
                    string key = "";
                    // A missing individual key is skipped, so the restored list can be shorter
                    // than the count.
                    if (reader.TryGetString($"JsonKey_{i}", ref key))
                    {
                        currentJsonKeys.Add(key);
                    }
                }
            }
            
            if (useSDI)
            {
                // Panorama mode rebuilds its fixed 13 outputs on load.
                ChangeToSDIMode();
            }
            else if (useDeserialize && currentJsonKeys.Count > 0)
            {
                // Restore the tracking dictionary from saved keys
                foreach (string key in currentJsonKeys)
                {
                    // Types are not saved, so every key is restored as JValue;
                    // VariableParameterMaintenance then gives item access even to keys that held
                    // arrays.
                    uniqueChildProperties[key] = typeof(JValue); // Assume JValue type for simplicity during restore
                }
            }
            else
            {
                // Any other state, including deserialize mode with no saved keys, is reset to a
                // single text output.
                ChangeToStandardMode();
            }
            // Runs after the mode-specific setup above.
            return base.Read(reader);
        }

        #endregion

        #region Variable Parameter
        // Interface methods for IGH_VariableParameterComponent
        public bool CanInsertParameter(GH_ParameterSide side, int index)
        {
            // Hides the zoomable insert buttons so outputs change only through code.
            return false; // Desactivamos inserción manual
        }

        public bool CanRemoveParameter(GH_ParameterSide side, int index)
        {
            // Likewise hides the remove buttons.
            return false; // Desactivamos eliminación manual
        }

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            // Used by AutoCreateDeserializeOutputs; the side and index are not used.
            return new Param_GenericObject();
        }

        public bool DestroyParameter(GH_ParameterSide side, int index)
        {
            // Refuses user destruction of parameters, in line with the two checks above.
            return false; // Desactivamos destrucción manual
        }

        public void VariableParameterMaintenance()
        {
            // Does nothing outside deserialize mode or without cached keys, so panorama and text
            // outputs keep their own labels.
            if (useDeserialize && uniqueChildProperties.Count > 0)
            {
                var propertyNames = uniqueChildProperties.Keys.ToList();
                
                // Pairs outputs and keys by position up to the shorter count; any extra outputs
                // keep their current labels.
                for (int i = 0; i < Math.Min(Params.Output.Count, propertyNames.Count); i++)
                {
                    string outputName = propertyNames[i];
                    Type propertyType = uniqueChildProperties[outputName];
                    
                    Params.Output[i].Name = outputName;
                    Params.Output[i].NickName = outputName;
                    Params.Output[i].Description = $"JSON property: {outputName}";
                    // The nickname is locked to the property name; value routing still matches on
                    // Name.
                    Params.Output[i].MutableNickName = false;
                    
                    // The same array-means-list rule as AutoCreateDeserializeOutputs, applied to
                    // existing outputs.
                    if (propertyType.IsAssignableFrom(typeof(JArray)))
                    {
                        Params.Output[i].Access = GH_ParamAccess.list;
                    }
                    else
                    {
                        Params.Output[i].Access = GH_ParamAccess.item;
                    }
                }
            }
        }
        #endregion

        #region Overrides
        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.ReadJSON;

        /// <summary>
        /// Fixed identity that saved documents use to find this component type; changing it breaks
        /// existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("660156C4-B662-49DF-9134-61B275BD2BCD");
        #endregion
    }
}
