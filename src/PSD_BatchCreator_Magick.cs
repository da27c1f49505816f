/*
 * Combines a list of image files into one layered PSD or PSB file using Magick.NET. SolveInstance
 * checks the inputs and keeps a fingerprint of them, so that changes throw away stale work. Only
 * when Run is true does it start a background thread. That thread converts millimetre rectangles
 * to pixel layers, writes the file, and puts its results into shared fields. It then schedules a
 * new solve, and on that solve SolveInstance outputs the results once and clears them.
 * _isProcessing is both the "busy" flag and the cancel signal; StopAllThreads clears it and waits
 * up to one second for the thread to end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using ImageMagick;
using Rhino.Geometry;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    public class PSD_BatchCreator_Magick : GH_Component
    {
        /// <summary>
        /// Started when a job starts; stopped by StopAllThreads and when the worker finishes.
        /// </summary>
        private readonly IconAnimator _iconAnimator;

        private Thread _processingThread;
        /// <summary>
        /// Marked volatile because the UI thread writes it and the worker reads it. Clearing it
        /// makes the worker stop at the next layer and discard its results.
        /// </summary>
        private volatile bool _isProcessing = false;

        /// <summary>
        /// The -1 and null starting values never match real inputs, so the first solve always
        /// counts as a change.
        /// </summary>
        private int _lastImageCount = -1;
        private int _lastBoundsCount = -1;
        private int _lastDPI = -1;
        private string _lastSavePath = null;
        private string _lastCanvasHash = null;

        /// <summary>
        /// Written by the worker and read once by SolveInstance. A non-null _resultStatus means a
        /// finished job is waiting to be output.
        /// </summary>
        private string _resultStatus = null;
        private List<string> _resultLayerInfo = null;
        private int _resultFileSizeMB = 0;
        private string _resultTimeMessage = null;

        public PSD_BatchCreator_Magick()
          : base("Imaging | Composition Joiner",
                 "Composition Joiner",
                 "Generates layered PSD/PSB files from a collection of images.",
                 "StreetDataInsight", "07 | Imaging")
        {
            _isProcessing = false;

            // The frames are cached under the key "Joiner", so every instance of this component
            // shares one set of bitmaps.
            var frames = IconFrameCache.GetOrLoad("Joiner", () => new[]
            {
                Properties.Resources.CJ_0, Properties.Resources.CJ_1, Properties.Resources.CJ_2, Properties.Resources.CJ_3,
                Properties.Resources.CJ_4, Properties.Resources.CJ_5, Properties.Resources.CJ_6, Properties.Resources.CJ_7
            });
            _iconAnimator = new IconAnimator(this, frames, 5);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddRectangleParameter("Canvas", "Canvas", "Defines the main canvas area.", GH_ParamAccess.item);
            pManager.AddRectangleParameter("Bounds", "Bnd", "Positions for each image.", GH_ParamAccess.list);
            pManager.AddTextParameter("Image", "Img", "Paths to the images to place.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("DPI", "DPI", "Canvas resolution.", GH_ParamAccess.item, 72);
            pManager.AddParameter(new Param_FilePath(), "Directory", "Dir", "PSD/PSB file save location.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "A boolean parameter to trigger the creation.", GH_ParamAccess.item, false);

            // Canvas, Bounds and Image are optional, so a solve still runs without them and
            // SolveInstance can show its own waiting messages.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Statistics", "Stats", "Operation status.", GH_ParamAccess.item);
            pManager.AddTextParameter("LayerInfo", "LyrInf", "Details of created layers.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Size", "Size", "File size in MB.", GH_ParamAccess.item);
            pManager.AddTextParameter("Time", "Time", "Elapsed time creating the composition.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Rectangle3d canvasBounds = Rectangle3d.Unset;
            List<Rectangle3d> imgBounds = new List<Rectangle3d>();
            List<string> imgPaths = new List<string>();
            int dpi = 72;
            string outputPath = "";
            bool run = false;

            // The return values are kept so that an input that is missing can be told apart from
            // one that holds an unusable value.
            bool b1 = DA.GetData(0, ref canvasBounds);
            DA.GetDataList(1, imgBounds);
            bool b2 = DA.GetDataList(2, imgPaths);
            DA.GetData(3, ref dpi);
            bool b3 = DA.GetData(4, ref outputPath);
            DA.GetData(5, ref run);

            // The fingerprint uses only the width, height and centre X/Y, each to six decimals. It
            // is empty when there is no valid canvas.
            string currentCanvasHash = b1 && canvasBounds.IsValid
              ? $"{canvasBounds.Width:F6}_{canvasBounds.Height:F6}_{canvasBounds.Center.X:F6}_{canvasBounds.Center.Y:F6}"
              : "";

            // Image paths and bounds are compared only by count, so editing one path without
            // changing the counts does not count as a change.
            bool inputsChanged =
              _lastImageCount != imgPaths.Count ||
              _lastBoundsCount != imgBounds.Count ||
              _lastDPI != dpi ||
              _lastSavePath != outputPath ||
              _lastCanvasHash != currentCanvasHash;

            if (inputsChanged)
            {
                _lastImageCount = imgPaths.Count;
                _lastBoundsCount = imgBounds.Count;
                _lastDPI = dpi;
                _lastSavePath = outputPath;
                _lastCanvasHash = currentCanvasHash;

                // A running job is stopped and any finished result is dropped, so outputs from
                // older inputs are never shown.
                if (_isProcessing || _resultStatus != null)
                {
                    StopAllThreads();
                    _resultStatus = null;
                    _resultLayerInfo = null;
                    _resultFileSizeMB = 0;
                    _resultTimeMessage = null;
                }
            }

            if (!b2 || imgPaths.Count == 0)
            {
                Message = "Waiting Image List";
                StopAllThreads();
                return;
            }

            // Without a usable canvas, the union of all image boxes is used, placed on the plane
            // of the first box. For example, boxes (0,0)-(100,50) and (80,20)-(200,150) give a
            // canvas from (0,0) to (200,150).
            if ((!b1 || !canvasBounds.IsValid) && imgBounds.Count > 0)
            {
                BoundingBox unionBox = imgBounds[0].BoundingBox;
                for (int i = 1; i < imgBounds.Count; i++) unionBox.Union(imgBounds[i].BoundingBox);
                Plane plane = imgBounds[0].Plane;
                canvasBounds = new Rectangle3d(plane, unionBox.Min, unionBox.Max);
                b1 = canvasBounds.IsValid;
            }

            if (!b3 || string.IsNullOrWhiteSpace(outputPath))
            {
                Message = "Waiting Save Path";
                StopAllThreads();
                return;
            }

            // Layer i takes its placement from bounds i, so the two lists must be the same length.
            if (imgBounds.Count != imgPaths.Count)
            {
                Message = $"Mismatch:\n{imgPaths.Count} Images | {imgBounds.Count} Bounds";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Number of Image Bounds must match number of Image Paths");
                StopAllThreads();
                return;
            }

            List<string> invalidPaths = new List<string>();
            for (int i = 0; i < imgPaths.Count; i++)
            {
                string path = imgPaths[i];
                // A path is rejected if it is blank, names a directory, or points to no existing
                // file. The rejected entries are sent out through the LayerInfo output.
                if (string.IsNullOrWhiteSpace(path) || Directory.Exists(path) || !File.Exists(path))
                {
                    invalidPaths.Add($"Index {i}: Invalid path '{path}'");
                }
            }

            if (invalidPaths.Count > 0)
            {
                Message = $"Invalid Paths:\n{invalidPaths.Count} of {imgPaths.Count}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Found {invalidPaths.Count} invalid path(s)");
                DA.SetDataList(1, invalidPaths);
                StopAllThreads();
                return;
            }

            // When Run is off or the component is locked, the message only previews the result.
            // There are 25.4 mm in an inch, so 420 mm at 300 DPI gives 420*300/25.4 = 4960.6,
            // rounded to 4961 px. Max keeps each side at least 1 px, and more than 30000 px on
            // either side selects PSB.
            if (!run || Locked)
            {
                double w = canvasBounds.Width;
                double h = canvasBounds.Height;

                uint pW = (uint)System.Math.Max(1, System.Math.Round(w * dpi / 25.4));
                uint pH = (uint)System.Math.Max(1, System.Math.Round(h * dpi / 25.4));

                bool isPSB = (pW > 30000) || (pH > 30000);
                string format = isPSB ? "PSB" : "PSD";

                Message = $"Ready to Execute:\n{imgPaths.Count} Layers | {format} Format\n{pW}x{pH}px @ {dpi} DPI";

                // Clearing the results here means the next time Run is switched on, a new file is
                // written.
                StopAllThreads();
                _resultStatus = null;
                _resultLayerInfo = null;
                _resultFileSizeMB = 0;
                _resultTimeMessage = null;
                return;
            }

            // This is the solve the worker schedules after it finishes. The results are output and
            // then cleared, so a later solve with Run still true starts a new export.
            if (_resultStatus != null)
            {
                DA.SetData(0, _resultStatus);
                DA.SetDataList(1, _resultLayerInfo ?? new List<string>());
                DA.SetData(2, _resultFileSizeMB);
                DA.SetData(3, _resultTimeMessage);

                _resultStatus = null;
                _resultLayerInfo = null;
                _resultFileSizeMB = 0;
                _resultTimeMessage = null;
                return;
            }

            // While the worker runs, the document is asked for another solution in 100 ms, and
            // nothing else is done.
            if (_isProcessing)
            {
                OnPingDocument()?.ScheduleSolution(100, _ => { });
                return;
            }

            // Makes sure any earlier thread has been waited on before a new one starts.
            StopAllThreads();

            // If the earlier thread is still alive after the one-second wait, starting is put off
            // to a later solve.
            if (_processingThread != null && _processingThread.IsAlive)
            {
                OnPingDocument()?.ScheduleSolution(100, _ => { });
                return;
            }

            _isProcessing = true;
            // The worker reads this when it finishes, to report the elapsed time.
            _startTime = DateTime.Now;
            _resultStatus = null;
            _resultLayerInfo = null;
            _resultFileSizeMB = 0;
            _resultTimeMessage = null;

            // This first label looks only at width; the worker replaces it with a label that
            // checks both sides.
            Message = $"Creating {(canvasBounds.Width * dpi / 25.4 > 30000 ? "PSB" : "PSD")}...";

            _iconAnimator.Start();

            // The lists are created fresh on each solve, so the worker uses its own copies. As a
            // background thread it does not keep the host process running.
            _processingThread = new Thread(() => ProcessDataBackground(canvasBounds, imgBounds, imgPaths, dpi, outputPath))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            _processingThread.Start();

            OnPingDocument()?.ScheduleSolution(100, _ => { });
        }

        /// <summary>
        /// Runs on the worker thread and returns everything through the _result fields, never
        /// through DA.
        /// </summary>
        private void ProcessDataBackground(Rectangle3d canvasBounds, List<Rectangle3d> imgBounds, List<string> imgPaths, int dpi, string outputPath)
        {
            List<string> logMessages = new List<string>();
            string status = "";
            int fileSizeMB = 0;

            try
            {
                double pW = canvasBounds.Width;
                double pH = canvasBounds.Height;

                uint canvasW = (uint)System.Math.Max(1, System.Math.Round(pW * dpi / 25.4));
                uint canvasH = (uint)System.Math.Max(1, System.Math.Round(pH * dpi / 25.4));

                bool isPSB = (canvasW > 30000) || (canvasH > 30000);
                MagickFormat imagemagickFormat = isPSB ? MagickFormat.Psb : MagickFormat.Psd;
                string formatString = isPSB ? "PSB" : "PSD";

                UpdateMessage($"Creating {formatString}...\n{imgPaths.Count} Layers | {canvasW}x{canvasH}px");

                // The extension is made to match the format. For example, "out.psd" with a canvas
                // 40000 px wide becomes "out.psb", which is logged; a .psb with a small canvas
                // becomes .psd without a log entry.
                string ext = Path.GetExtension(outputPath).ToLower();
                if (isPSB && ext == ".psd")
                {
                    outputPath = Path.ChangeExtension(outputPath, ".psb");
                    logMessages.Add($"NOTICE: File automatically changed to .psb format due to large dimensions");
                }
                else if (!isPSB && ext == ".psb")
                {
                    outputPath = Path.ChangeExtension(outputPath, ".psd");
                }

                logMessages.Add($"Format: {formatString} | Canvas: {canvasW}x{canvasH} px | {pW:F2}x{pH:F2} mm");

                // Layer offsets are measured from this corner of the canvas.
                Point3d cOrigin = canvasBounds.Corner(0);

                using (MagickImageCollection collection = new MagickImageCollection())
                {
                    UpdateMessage($"Creating RGB Root Layer...\n{formatString} | {canvasW}x{canvasH}px");

                    // The first layer in the collection covers the whole canvas and has opacity 0,
                    // so its red fill never shows.
                    using (var rootLayer = new MagickImage(new MagickColor("#FF0000"), canvasW, canvasH))
                    {
                        rootLayer.ColorSpace = ColorSpace.sRGB;
                        rootLayer.Format = imagemagickFormat;
                        rootLayer.Density = new Density(dpi, dpi);
                        rootLayer.Page = new MagickGeometry(0, 0, canvasW, canvasH);
                        rootLayer.Depth = 8;
                        rootLayer.Settings.Compression = CompressionMethod.RLE;

                        rootLayer.SetAttribute("label", "RGB_Root");
                        rootLayer.SetAttribute("psd:blend-mode", "norm");
                        rootLayer.SetAttribute("psd:opacity", "0");

                        // A clone is added because the using block disposes the original.
                        collection.Add(rootLayer.Clone());
                    }

                    logMessages.Add($"RGB Root dummy added ({canvasW}x{canvasH}px, solid red, opacity=0)");

                    int successCount = 0;
                    int errorCount = 0;

                    for (int i = 0; i < imgPaths.Count; i++)
                    {
                        // Stops between layers once StopAllThreads has cleared the flag.
                        if (!_isProcessing) break;

                        UpdateMessage($"Processing Layer {i + 1} of {imgPaths.Count}...\n{Path.GetFileName(imgPaths[i])}");

                        try
                        {
                            string path = imgPaths[i];
                            Rectangle3d bbox = imgBounds[i];
                            Point3d p = bbox.Corner(0);

                            double relX = p.X - cOrigin.X;
                            double relY = p.Y - cOrigin.Y;

                            // Y is flipped because model Y points up and image rows count down.
                            // With a 100 mm canvas, relY 20 and a box 30 high, the top edge is
                            // 100-20-30 = 50 mm from the top, which is 50*72/25.4 = 141.7, so 142
                            // px at 72 DPI.
                            int posX = (int)System.Math.Round(relX * dpi / 25.4);
                            int posY = (int)System.Math.Round((pH - relY - bbox.Height) * dpi / 25.4);

                            uint layerW = (uint)System.Math.Max(1, System.Math.Round(bbox.Width * dpi / 25.4));
                            uint layerH = (uint)System.Math.Max(1, System.Math.Round(bbox.Height * dpi / 25.4));

                            // Not placed in a using block, because the collection keeps the image
                            // and is disposed with it.
                            MagickImage img = new MagickImage(path);
                            img.ColorSpace = ColorSpace.sRGB;
                            img.Alpha(AlphaOption.On);

                            // Resizing happens only when the pixel size differs. Magick.NET's
                            // Resize keeps the aspect ratio, so the result fits inside layerW x
                            // layerH.
                            if (img.Width != layerW || img.Height != layerH)
                            {
                                img.FilterType = FilterType.Lanczos;
                                img.Resize(layerW, layerH);
                            }

                            img.Format = imagemagickFormat;
                            img.Density = new Density(dpi, dpi);
                            img.Page = new MagickGeometry(posX, posY, layerW, layerH);
                            img.Depth = 8;
                            img.Settings.Compression = CompressionMethod.RLE;

                            img.SetAttribute("label", $"Layer_{i + 1}");
                            img.SetAttribute("psd:blend-mode", "norm");
                            img.SetAttribute("psd:opacity", "255");

                            collection.Add(img);
                            successCount++;

                            logMessages.Add($"Layer {i + 1}: {Path.GetFileName(path)} | Pos({posX},{posY}) | Size({layerW}x{layerH})");
                        }
                        catch (System.Exception exLayer)
                        {
                            errorCount++;
                            logMessages.Add($"Error Layer {i + 1} ('{Path.GetFileName(imgPaths[i])}'): {exLayer.Message}");
                        }
                    }

                    // The file is written only if at least one layer succeeded.
                    if (successCount > 0)
                    {
                        UpdateMessage($"Saving {formatString} File...\n{successCount} Layers");

                        string dir = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        collection.Write(outputPath, imagemagickFormat);

                        FileInfo fileInfo = new FileInfo(outputPath);
                        // The size is rounded to the nearest MB, so 1.4 MB shows as 1 and anything
                        // under 0.5 MB shows as 0.
                        fileSizeMB = (int)System.Math.Round((double)fileInfo.Length / (1024 * 1024));

                        TimeSpan elapsedTime = DateTime.Now - _startTime;
                        string processingTimeInfo = $"Elapsed time: {elapsedTime.TotalSeconds:F2} seconds";

                        status = $"{formatString} created successfully. Layers: {successCount}, Errors: {errorCount}";
                        _resultStatus = status;
                        _resultLayerInfo = logMessages;
                        _resultFileSizeMB = fileSizeMB;
                        _resultTimeMessage = processingTimeInfo;

                        UpdateMessage($"{formatString} Completed:\n{successCount} Layers | {fileSizeMB} MB");
                    }
                    else
                    {
                        _resultStatus = "ERROR: No images processed successfully";
                        _resultLayerInfo = logMessages;
                        _resultFileSizeMB = 0;
                        _resultTimeMessage = "";
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure outside the layer loop, such as a failed write, records the message
                // and the stack trace.
                logMessages.Add("CRITICAL ERROR: " + ex.Message);
                logMessages.Add(ex.StackTrace);

                _resultStatus = "ERROR: " + ex.Message;
                _resultLayerInfo = logMessages;
                _resultFileSizeMB = 0;
                _resultTimeMessage = "";

                UpdateMessage("Error occurred");
            }
            finally
            {
                // A cleared flag here means StopAllThreads cancelled the job, so any results are
                // thrown away. A job that finishes normally still has the flag set until the next
                // line.
                if (!_isProcessing)
                {
                    _resultStatus = null;
                    _resultLayerInfo = null;
                    _resultFileSizeMB = 0;
                    _resultTimeMessage = null;
                }
                _isProcessing = false;
                _iconAnimator.Stop();

                var doc = OnPingDocument();
                // Expiring this component inside the scheduled solution makes SolveInstance run
                // again and pick up the stored results.
                doc?.ScheduleSolution(50, scheduledDoc => { this.ExpireSolution(false); });
            }
        }

        /// <summary>
        /// Called from the worker thread; it only sets the text shown on the component.
        /// </summary>
        private void UpdateMessage(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Waits at most one second, so the thread can still be alive afterwards, which
        /// SolveInstance checks before starting a new one.
        /// </summary>
        private void StopAllThreads()
        {
            _isProcessing = false;
            _iconAnimator.Stop();

            if (_processingThread != null && _processingThread.IsAlive)
            {
                _processingThread.Join(1000);
            }
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        protected override System.Drawing.Bitmap Icon => Resources.Photoshop;
        public override Guid ComponentGuid => new Guid("9A1909B5-63BE-4F23-9D72-2AA4046CE8AE");

        DateTime _startTime;

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Locking the component cancels any running export before it solves.
            if (Locked) StopAllThreads();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Cancels the export so none keeps running for a component that has left its document.
            StopAllThreads();
            base.RemovedFromDocument(document);
        }
    }
}
