/*
 * Turns equirectangular panorama files into gnomonic (rectilinear) PNG views on a background
 * thread, writes a JSON summary of each successful view, and outputs the JSON path, the image
 * paths and the elapsed time. SolveInstance reads the input trees and compares the first FOV,
 * width and height, the directory and the image count against the values from the last solve,
 * dropping any pending result when one changed. It starts a worker only when Run is true, the
 * component is unlocked, no result is waiting and no worker is running. The worker stores its
 * results in shared fields and schedules a solution that expires the component. The next
 * SolveInstance emits those results once and then clears them. _isProcessing and _processingThread
 * are shared with the worker, which checks them to learn whether it should stop or has been
 * replaced.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace StreetDataInsight
{
    /// <summary>
    /// Each solve is in one of four states: idle (Run off or locked), delivering a finished result,
    /// polling while a worker runs, or starting a new worker.
    /// </summary>
    public class GnomonicProjector : GH_Component
    {
        /// <summary>
        /// Cycles the animation frames while a batch runs; it is started when a worker launches and
        /// stopped by StopAllThreads or by the owning worker's finally block.
        /// </summary>
        private IconAnimator _iconAnimator;
        /// <summary>
        /// The worker that currently owns the batch; each worker compares this against
        /// Thread.CurrentThread, so one that has been replaced stops early and leaves the shared
        /// state alone.
        /// </summary>
        private Thread _processingThread;
        /// <summary>
        /// The UI thread clears this flag in StopAllThreads while the worker reads it on every loop
        /// pass; volatile makes each read see the latest write.
        /// </summary>
        private volatile bool _isProcessing = false;
        /// <summary>
        /// One-based position of the panorama being projected, written by the worker and shown in
        /// its status message.
        /// </summary>
        private int _currentProjectionIndex = 0;
        private int _totalProjections = 0;
        private string _currentSide = "";

        /// <summary>
        /// Snapshot of the inputs from the previous solve; the -1 and null starting values make the
        /// first solve always count as a change, e.g. |-1 - 90| = 91 &gt; 0.001.
        /// </summary>
        private string _lastSavePath = null;
        /// <summary>
        /// A non-null value signals that a finished batch is waiting to be output; the worker sets
        /// it and SolveInstance clears it after emitting it once.
        /// </summary>
        private GH_Structure<GH_String> _resultRectilinear = null;
        private string _resultJsonPath = null;
        private string _resultTimeMessage = null;
        private double _lastFOV = -1;
        private int _lastWidth = -1;
        private int _lastHeight = -1;
        private int _lastImageCount = -1;
        
        // Time tracking
        private DateTime _startTime;
        
        // Records for JSON
        private List<ProjectionRecord> _projectionRecords;
        /// <summary>
        /// A fresh GUID is assigned here and again each time a batch starts.
        /// </summary>
        private string _batchId; // Unique identifier for this batch processing session
        private GnomonicProjectionProcessor _gnomonicProcessor;
        
        // Class to hold projection information for JSON
        private class ProjectionRecord
        {
            public string SourceImage { get; set; }
            public string OutputImage { get; set; }
            public double FOV { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public double CameraHeading { get; set; }
            public double CameraPitch { get; set; }
            public double CameraRoll { get; set; }
        }

        public GnomonicProjector()
          : base("Projection | Gnomonic Batch", "Gnomonic Batch",
              "Generates gnomonic projections from equirectangular panoramas in batch mode, supporting dual-sided street views with configurable camera orientations.",
              "StreetDataInsight", "06 | Projection")
        {
            _isProcessing = false;
            
            // Generate unique batch ID
            _batchId = Guid.NewGuid().ToString();
            
            // Initialize icon animation with the animation frames
            var iconFrames = IconFrameCache.GetOrLoad("GnomonicProjector", () => new Bitmap[]
            {
                Properties.Resources.GP_0,
                Properties.Resources.GP_1,
                Properties.Resources.GP_2,
                Properties.Resources.GP_3,
                Properties.Resources.GP_4,
                Properties.Resources.GP_5,
                Properties.Resources.GP_6,
                Properties.Resources.GP_7
            });
            _iconAnimator = new IconAnimator(this, iconFrames, 5);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Panorama, FOV, Camera, Width and Height use tree access so each image can get its
            // own value; Directory and Run are single items.
            pManager.AddParameter(new Param_FilePath(), "Panorama", "Pano", "Equirectangular panoramas to process.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("FOV", "FOV", "Field of view for the transformation (Default is 90).", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Camera", "Camera", "Vector3d where X = Heading, Y = Pitch, Z = Roll (in degrees).", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Width", "Width", "Output image width in pixels (Default is 3840).", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Height", "Height", "Output image height in pixels (Default is 2160).", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_FilePath(), "Directory", "Dir", "Optional path specifying where to save the rectilinear view.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the gnomonic projection.", GH_ParamAccess.item, false);
            
            // Mark all inputs except Run as optional
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // JSON and Time are single items; all images are output as a tree, which the worker
            // builds as one branch.
            pManager.AddParameter(new Param_FilePath(), "JSON", "JSON", "The path to the generated JSON file with projection configuration.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_FilePath(), "Image", "Img", "Paths to the generated projected images.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Time", "Time", "Elapsed time generating gnomonic projections.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Get all inputs
            GH_Structure<GH_String> imgList = new GH_Structure<GH_String>();
            // Empty structures stand in for unconnected optional inputs, so the DataCount checks
            // below fall back to the defaults.
            GH_Structure<GH_Number> fov = new GH_Structure<GH_Number>();
            GH_Structure<GH_Vector> camera = new GH_Structure<GH_Vector>();
            GH_Structure<GH_Integer> width = new GH_Structure<GH_Integer>();
            GH_Structure<GH_Integer> height = new GH_Structure<GH_Integer>();
            string savePath = string.Empty;
            bool run = false;

            // Get image list
            if (!DA.GetDataTree(0, out imgList))
                return;

            // Get optional inputs
            DA.GetDataTree(1, out fov);
            DA.GetDataTree(2, out camera);
            DA.GetDataTree(3, out width);
            DA.GetDataTree(4, out height);
            DA.GetData(5, ref savePath);
            DA.GetData(6, ref run);

            // Calculate total projections
            int totalImages = imgList.Branches.Sum(b => b.Count);

            // Get constant values for cache invalidation check
            double fovValue = fov.DataCount > 0 ? fov.Branches[0][0].Value : 90;
            int widthValue = width.DataCount > 0 ? width.Branches[0][0].Value : 3840;
            int heightValue = height.DataCount > 0 ? height.Branches[0][0].Value : 2160;

            // Check if any input has changed - if so, invalidate the cached result
            if (Math.Abs(_lastFOV - fovValue) > 0.001 || 
                _lastWidth != widthValue || 
                _lastHeight != heightValue || 
                _lastSavePath != savePath || 
                _lastImageCount != totalImages)
            {
                _lastFOV = fovValue;
                _lastWidth = widthValue;
                _lastHeight = heightValue;
                _lastSavePath = savePath;
                _lastImageCount = totalImages;
                
                // Inputs changed - need to reprocess
                if (_isProcessing || _resultRectilinear != null)
                {
                    StopAllThreads();
                    _resultRectilinear = null;
                    _resultJsonPath = null;
                    _resultTimeMessage = null;
                    }
            }

            // With no images there is nothing to do, so any worker is stopped and the component
            // waits for input.
            if (totalImages == 0)
            {
                Message = "Waiting Image List";
                StopAllThreads();
                return;
            }

            // When Run is off or the component is locked, the component only reports what a run
            // would produce; stopping the worker and clearing the fields here also discards a
            // finished batch that has not been delivered yet.
            if (!run || Locked)
            {
                int totalProjections = CalculateTotalProjections(imgList);
                // One branch counts single panoramas, e.g. 3 items gives "3 Panoramas"; more
                // branches count branches as pairs, e.g. 2 branches gives "2 Panorama pairs".
                string sets = imgList.PathCount == 1 ? $"{totalImages} Panorama{(totalImages == 1 ? "" : "s")}" : $"{imgList.PathCount} Panorama pairs";
                Message = $"Ready to Execute:\n{sets} | Total Views: {totalProjections}";
                
                StopAllThreads();
                
                _resultRectilinear = null;
                _resultJsonPath = null;
                _resultTimeMessage = null;
                return;
            }

            // If we have cached results, return them
            if (_resultRectilinear != null)
            {
                // Results are emitted once and then cleared; a later solution with Run still true
                // and nothing pending will start a fresh batch.
                DA.SetData(0, _resultJsonPath);
                DA.SetDataTree(1, _resultRectilinear);
                DA.SetData(2, _resultTimeMessage);

                _resultRectilinear = null;
                _resultJsonPath = null;
                _resultTimeMessage = null;
                return;
            }

            // Handle processing state
            if (_isProcessing)
            {
                // Request another solution to keep checking
                OnPingDocument()?.ScheduleSolution(100, doc => 
                {
                });
                return;
            }

            // Start new processing
            StopAllThreads();
            // The flag is set before the thread starts, so the worker's first loop check passes
            // and solves that arrive meanwhile take the polling branch.
            _isProcessing = true;
            
            // Reset state
            _totalProjections = CalculateTotalProjections(imgList);
            _currentProjectionIndex = 0;
            // The elapsed time reported later is measured from this point, so it includes thread
            // startup and output folder creation.
            _startTime = DateTime.Now;
            _resultRectilinear = null;
            _resultJsonPath = null;
            _resultTimeMessage = null;
            // A new list is created for each batch; the worker keeps its own reference to it.
            _projectionRecords = new List<ProjectionRecord>();
            
            // Generate new batch ID
            _batchId = Guid.NewGuid().ToString();
            
            Message = "Projecting Gnomonic Views...";
            _iconAnimator.Start();

            // The lambda captures the input trees and savePath as they are at this moment;
            // IsBackground keeps the thread from holding the process open on exit.
            _processingThread = new Thread(() => ProcessDataBackground(
                imgList, fov, camera, width, height, savePath))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            
            _processingThread.Start();

            // Request another solution to check progress
            OnPingDocument()?.ScheduleSolution(100, doc => 
            {
            });
        }

        /// <summary>
        /// Background processing: Processes panoramas with gnomonic projections
        /// </summary>
        private void ProcessDataBackground(
            GH_Structure<GH_String> imgList,
            GH_Structure<GH_Number> fov,
            GH_Structure<GH_Vector> camera,
            GH_Structure<GH_Integer> width,
            GH_Structure<GH_Integer> height,
            string savePath)
        {
            // A new processor is created for each batch and disposed in the finally block, whether
            // the batch finishes or fails.
            GnomonicProjectionProcessor processor = null;
            // The worker keeps a local reference, so if a later batch replaces _projectionRecords,
            // this worker still appends to the list it started with.
            List<ProjectionRecord> records = _projectionRecords;
            
            try
            {
                // Initialize processor (equirectangular to gnomonic)
                processor = new GnomonicProjectionProcessor();
                
                // Create a unique batch folder based on timestamp
                var pathTuple = PrepareOutputPaths(savePath);
                string rectilinearOutputDir = pathTuple.Item1;
                string jsonOutputPath = pathTuple.Item2;

                
                // Get list of all image files to process
                List<string> imageFiles = new List<string>();
                
                // Iterate through all branches in the tree structure
                foreach (var branch in imgList.Branches)
                {
                    // Add all valid image paths from this branch
                    foreach (var img in branch)
                    {
                        if (img != null && !string.IsNullOrEmpty(img.Value))
                        {
                            imageFiles.Add(img.Value);
                        }
                    }
                }
                
                int totalPanoramas = imageFiles.Count;
                
                // Get optional values
                List<double> fovValues = GetOptionalValues(fov, 90.0, totalPanoramas);
                List<int> widthValues = GetOptionalValues(width, 3840, totalPanoramas);
                List<int> heightValues = GetOptionalValues(height, 2160, totalPanoramas);
                List<Vector3d> cameraValues = GetOptionalVectors(camera, totalPanoramas);
                
                // Initialize result structure
                GH_Structure<GH_String> allPaths = new GH_Structure<GH_String>();
                
                // Process each panorama
                List<GH_String> branchPaths = new List<GH_String>();
                
                for (int imgIndex = 0; imgIndex < imageFiles.Count; imgIndex++)
                {
                    // The loop exits when StopAllThreads has cleared the flag or when a newer
                    // worker has replaced this one.
                    if (!_isProcessing || _processingThread != Thread.CurrentThread) break;
                    
                    string pathItem = imageFiles[imgIndex];
                    
                    // A missing file produces no view, but the index still advances, so the output
                    // names keep the flat index, e.g. View_0 and View_2 when the second file is
                    // absent.
                    if (!File.Exists(pathItem)) continue;
                    
                    _currentProjectionIndex = imgIndex + 1;
                    
                    // Get parameters with default fallbacks
                    double currentFOV = imgIndex < fovValues.Count ? fovValues[imgIndex] : 90;
                    int currentWidth = imgIndex < widthValues.Count ? widthValues[imgIndex] : 3840;
                    int currentHeight = imgIndex < heightValues.Count ? heightValues[imgIndex] : 2160;
                    Vector3d cameraVector = imgIndex < cameraValues.Count ? cameraValues[imgIndex] : new Vector3d(90, 0, 0);
                    
                    // Only the heading (X) is shown as "Camera" in the status message; pitch and
                    // roll are not shown.
                    string message = $"Projecting View {_currentProjectionIndex} of {imageFiles.Count}\nFOV: {currentFOV}° | Camera: {cameraVector.X:F2}° | Size: {currentWidth}x{currentHeight}";
                    
                    // Update processing message before starting
                    UpdateMessage(message);
                    
                    // Create unique filename
                    string rectilinearFileName = $"View_{imgIndex}.png";
                    string rectilinearFilePath = Path.Combine(rectilinearOutputDir, rectilinearFileName);
                    
                    // An exception from one panorama is caught here, so the batch continues and
                    // that image simply yields no path and no record.
                    try
                    {
                        // Process using the gnomonic projection processor
                        string resultPath = processor.ProcessImage(
                            pathItem, 
                            rectilinearFilePath, 
                            currentFOV, 
                            cameraVector.X,  // heading
                            cameraVector.Y,  // pitch
                            cameraVector.Z,  // roll
                            currentWidth,
                            currentHeight);
                        
                        // A view is counted only if the processor returned a path and that file
                        // exists on disk.
                        if (!string.IsNullOrEmpty(resultPath) && File.Exists(resultPath))
                        {
                            branchPaths.Add(new GH_String(resultPath));
                            
                            // Record this for JSON
                            records.Add(new ProjectionRecord
                            {
                                SourceImage = pathItem,
                                OutputImage = resultPath,
                                FOV = currentFOV,
                                Width = currentWidth,
                                Height = currentHeight,
                                CameraHeading = cameraVector.X,
                                CameraPitch = cameraVector.Y,
                                CameraRoll = cameraVector.Z
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // All output paths go into the single branch {0}, whatever branch structure the
                // input tree had.
                allPaths.AppendRange(branchPaths, new GH_Path(new int[] { 0 }));
                // A worker that has been replaced exits before it can publish over the newer
                // batch's fields.
                if (_processingThread != Thread.CurrentThread) return;

                
                // Create JSON file with all projections
                if (records.Count > 0)
                {
                    // The JSON file is written only when at least one view succeeded, but its path
                    // is still stored and output when none did.
                    CreateJsonFile(jsonOutputPath, records);
                }
                
                // Calculate total time
                TimeSpan totalTime = DateTime.Now - _startTime;
                
                // Store results
                _resultRectilinear = allPaths;
                _resultJsonPath = jsonOutputPath;
                _resultTimeMessage = $"Elapsed time: {totalTime.TotalSeconds:F2} seconds";
                
                // Update UI message
                int totalProcessed = records.Count;
                // The completion count is the number of records, which is the number of views
                // actually written.
                UpdateMessage($"Projection Completed:\n{totalProcessed} Rectilinear View{(totalProcessed == 1 ? "" : "s")} Generated");
            }
            catch (Exception ex)
            {
                // On failure the result fields stay null and only the error message is shown.
                UpdateMessage($"Error: {ex.Message}");
            }
            finally
            {
                // Clean up processor resources
                if (processor != null)
                {
                    try
                    {
                        processor.Dispose();
                    }
                    catch
                    {
                    }
                }
                
                // Only the owning worker clears the flag and stops the animation, so a replaced
                // worker cannot end its successor's run.
                if (_processingThread == Thread.CurrentThread)
                {
                    _isProcessing = false;
                    _iconAnimator.Stop();
                }
                
                // Request final solution to return results
                GH_Document doc = OnPingDocument();
                if (doc != null)
                {
                    doc.ScheduleSolution(50, scheduledDoc =>
                    {
                        ExpireSolution(false);
                    });
                }
            }
        }
        
        /// <summary>
        /// Flattens a GH_Structure tree into a simple list of panorama paths
        /// </summary>
        private List<string> FlattenImageTree(GH_Structure<GH_String> imgList)
        {
            // Gives the same branch-then-item order and the same null/empty filtering as the
            // worker's loop.
            List<string> flatList = new List<string>();
            
            // Iterate through all branches in the tree
            for (int i = 0; i < imgList.PathCount; i++)
            {
                GH_Path path = imgList.Paths.ElementAt(i);
                // get_Branch returns a non-generic IList, so each item is cast and entries that
                // are not GH_String are skipped.
                System.Collections.IList branch = imgList.get_Branch(path);
                
                // Add all items from this branch to our flattened list
                for (int j = 0; j < branch.Count; j++)
                {
                    GH_String item = branch[j] as GH_String;
                    if (item != null && !string.IsNullOrEmpty(item.Value))
                    {
                        flatList.Add(item.Value);
                    }
                }
            }
            
            return flatList;
        }
        
        /// <summary>
        /// Calculates total number of projections to generate
        /// </summary>
        private int CalculateTotalProjections(GH_Structure<GH_String> imgList)
        {
            // Every item counts as one view, so an empty path string still adds to the total shown
            // in the ready message.
            return imgList.Branches.Sum(b => b.Count);
        }
        
        /// <summary>
        /// Gets values from optional tree input
        /// </summary>
        private List<double> GetOptionalValues(GH_Structure<GH_Number> input, double defaultValue, int numItems)
        {
            // Example: DataCount 1 holding 60 with numItems 3 gives [60, 60, 60]; DataCount 0
            // gives the default repeated three times.
            List<double> result = new List<double>();

            if (input.DataCount == 0)
            {
                for (int i = 0; i < numItems; i++)
                    result.Add(defaultValue);
            }
            else if (input.DataCount == 1)
            {
                // With a single value the broadcast reads from the first branch.
                double value = input.Branches[0][0].Value;
                for (int i = 0; i < numItems; i++)
                    result.Add(value);
            }
            else
            {
                // With two or more values, every item is appended in tree order and the result is
                // not padded or trimmed to numItems; the caller's index checks handle any
                // mismatch.
                foreach (var branch in input.Branches)
                {
                    foreach (var item in branch)
                    {
                        result.Add(item.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The integer version for Width and Height follows the same three rules as the double
        /// version above.
        /// </summary>
        private List<int> GetOptionalValues(GH_Structure<GH_Integer> input, int defaultValue, int numItems)
        {
            List<int> result = new List<int>();

            if (input.DataCount == 0)
            {
                for (int i = 0; i < numItems; i++)
                    result.Add(defaultValue);
            }
            else if (input.DataCount == 1)
            {
                int value = input.Branches[0][0].Value;
                for (int i = 0; i < numItems; i++)
                    result.Add(value);
            }
            else
            {
                foreach (var branch in input.Branches)
                {
                    foreach (var item in branch)
                    {
                        result.Add(item.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// X, Y and Z are passed on as heading, pitch and roll in degrees; with no input every
        /// image gets heading 90, pitch 0 and roll 0.
        /// </summary>
        private List<Vector3d> GetOptionalVectors(GH_Structure<GH_Vector> input, int numItems)
        {
            List<Vector3d> result = new List<Vector3d>();

            if (input.DataCount == 0)
            {
                for (int i = 0; i < numItems; i++)
                    result.Add(new Vector3d(90, 0, 0)); // Default heading of 90°

            }
            else if (input.DataCount == 1)
            {
                Vector3d value = input.Branches[0][0].Value;
                for (int i = 0; i < numItems; i++)
                    result.Add(value);
            }
            else
            {
                int i = 0;
                foreach (var branch in input.Branches)
                {
                    foreach (var item in branch)
                    {
                        result.Add(item.Value);
                        i++;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Prepares output paths for images and JSON
        /// </summary>
        private Tuple<string, string> PrepareOutputPaths(string savePath)
        {
            string baseFolder;
            
            // A custom path is trimmed and created if needed; if creating it throws, the system
            // temp folder is used instead.
            if (!string.IsNullOrEmpty(savePath))
            {
                // Using custom save path
                baseFolder = savePath.Trim();
                
                // Create directory if it doesn't exist
                if (!Directory.Exists(baseFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(baseFolder);
                    }
                    catch
                    {
                        baseFolder = Path.GetTempPath();
                    }
                }
            }
            else
            {
                // Using default folder
                baseFolder = GetDefaultFolder();
            }
            
            // Create unique timestamped folder for this batch
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Each batch gets a subfolder named to the second, e.g. 20240101_120000, so separate
            // runs keep their View_n files apart.
            baseFolder = Path.Combine(baseFolder, timestamp);
            
            // Ensure directory exists
            if (!Directory.Exists(baseFolder))
            {
                Directory.CreateDirectory(baseFolder);
            }

            // The JSON file sits inside the batch folder and reuses the same timestamp in its
            // name.
            string jsonPath = Path.Combine(baseFolder, $"Rectilinear_{timestamp}.json");
            
            return Tuple.Create(baseFolder, jsonPath);
        }
        
        /// <summary>
        /// Gets the default folder for gnomonic projections
        /// </summary>
        private string GetDefaultFolder()
        {
            return StreetDataInsightUtils.ResolvePluginSubFolder(
                Path.Combine("Equirectangular", "Gnomonic"));
        }
        
        /// <summary>
        /// Creates a JSON file with projection configuration
        /// </summary>
        private void CreateJsonFile(string jsonPath, List<ProjectionRecord> records)
        {
            // Any failure while building or writing the file is caught here, so the batch still
            // completes and the JSON file is simply absent.
            try
            {
                // Create a StringBuilder for our JSON content
                StringBuilder jsonContent = new StringBuilder();
                // The JSON is assembled line by line rather than with a serializer, so the
                // escaping and comma placement below must keep it valid.
                jsonContent.AppendLine("{");
                jsonContent.AppendLine("  \"ProjectionSummary\": {");
                jsonContent.AppendLine($"    \"TotalProjections\": {records.Count},");
                jsonContent.AppendLine($"    \"GeneratedAt\": \"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");
                jsonContent.AppendLine("  },");
                jsonContent.AppendLine("  \"Projections\": [");
                
                // Add each projection record
                for (int i = 0; i < records.Count; i++)
                {
                    var record = records[i];
                    
                    jsonContent.AppendLine("    {");
                    jsonContent.AppendLine($"      \"ProjectionIndex\": {i + 1},");
                    jsonContent.AppendLine("      \"OutputImage\": \"" + EscapeJsonString(record.OutputImage) + "\",");
                    jsonContent.AppendLine("      \"Configuration\": {");
                    // Doubles are formatted with the invariant culture so the decimal separator is
                    // always a point, e.g. 67.5 rather than 67,5 on comma locales.
                    jsonContent.AppendLine($"        \"FOV\": {record.FOV.ToString(CultureInfo.InvariantCulture)},");
                    jsonContent.AppendLine($"        \"Width\": {record.Width},");
                    jsonContent.AppendLine($"        \"Height\": {record.Height},");
                    // Doubled braces in an interpolated string produce a single literal brace.
                    jsonContent.AppendLine($"        \"Camera\": {{");
                    jsonContent.AppendLine($"          \"Heading\": {record.CameraHeading.ToString(CultureInfo.InvariantCulture)},");
                    jsonContent.AppendLine($"          \"Pitch\": {record.CameraPitch.ToString(CultureInfo.InvariantCulture)},");
                    jsonContent.AppendLine($"          \"Roll\": {record.CameraRoll.ToString(CultureInfo.InvariantCulture)}");
                    jsonContent.AppendLine($"        }},");
                    jsonContent.AppendLine($"        \"SourceImage\": \"" + EscapeJsonString(record.SourceImage) + "\"");
                    jsonContent.AppendLine("      }");
                    
                    // Every entry except the last is followed by a comma, so the array stays valid
                    // JSON.
                    if (i < records.Count - 1)
                    {
                        jsonContent.AppendLine("    },");
                    }
                    else
                    {
                        jsonContent.AppendLine("    }");
                    }
                }
                
                jsonContent.AppendLine("  ]");
                jsonContent.AppendLine("}");
                
                // Write to file
                File.WriteAllText(jsonPath, jsonContent.ToString(), System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Escapes special characters in a string for JSON
        /// </summary>
        private string EscapeJsonString(string str)
        {
            // Null or empty input is returned as is; concatenating a null string in C# adds
            // nothing, so the field becomes "".
            if (string.IsNullOrEmpty(str)) return str;
            
            // Escape backslashes and quotes
            return str.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"");
        }
        
        // Helper methods for thread-safe operations
        private void UpdateMessage(string message)
        {
            // Message is displayed on the canvas
                Message = message;
        }
        
        private void StopAllThreads()
        {
            // Clearing the flag makes the worker leave its loop at its next check; a worker that
            // is busy inside ProcessImage can outlive the 1 s Join below.
            _isProcessing = false;
            _iconAnimator.Stop();
            
            if (_processingThread != null && _processingThread.IsAlive)
            {
                // Wait for the thread to complete, but with a timeout
                _processingThread.Join(1000);
            }
        }

        /// <summary>
        /// Component is preview capable
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Set exposure to place in secondary panel
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Gnomonic;

        public override Guid ComponentGuid
        {
            // A fixed GUID identifies this component type in saved definitions, so changing it
            // would keep existing files from finding the component.
            get { return new Guid("941a74d3-b35f-4668-ad88-c496220fd184"); }
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // A component that has just been locked stops any running worker before SolveInstance
            // runs.
            if (Locked)
                StopAllThreads();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // The worker is told to stop before the component leaves the document.
            StopAllThreads();
            base.RemovedFromDocument(document);
        }
    }
}
