/*
 * Extracts chosen frames from a video with OpenCV when Run is true, saving each as a JPEG named by
 * its frame index and writing a JSON index of them to an output directory. Requested indices are
 * clamped into the video's frame range, deduplicated and sorted before reading, and frames that
 * can't be read are skipped with a warning. If no existing directory is given, a timestamped
 * folder under the system temp path is created, even when Run is false. The JSON path is output
 * whether or not a run happened, but the file, images, names and timing text come only from a run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using System.Drawing;
using Grasshopper.Kernel.Parameters;
using System.Windows.Forms;
using OpenCvSharp;
using Newtonsoft.Json.Linq;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    public class VideoFrame : GH_Component
    {
        public VideoFrame() : base("Imaging | Video Frame Splitter", "Video Frame Splitter", "Performs the extraction of specific frames from a video.", "StreetDataInsight", "07 | Imaging") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Video", "Video", "Video file.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Frames", "Frames", "Frame indices to extract (e.g., 0, 10, 15).", GH_ParamAccess.list);
            pManager.AddParameter(new Param_FilePath(), "Directory", "Dir", "Directory to save extracted frames and JSON.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Trigger the frame extraction.", GH_ParamAccess.item, false);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "JSON", "JSON", "The path to the generated JSON file.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_FilePath(), "Image", "Img", "Paths to the extracted frames.", GH_ParamAccess.list);
            pManager.AddTextParameter("Image Name", "Name", "Extracted frame names.", GH_ParamAccess.list);
            pManager.AddTextParameter("Time", "Time", "Execution time for frame extraction.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string videoPath = null;
            string outputDir = null;
            List<int> frameIndices = new List<int>();
            bool runFlag = false;

            string jsonFilePath = null;
            List<string> imagesPath = new List<string>();
            List<string> frameNames = new List<string>();
            string time = " ";

            DA.GetData(0, ref videoPath);
            DA.GetDataList(1, frameIndices);
            DA.GetData(2, ref outputDir);
            DA.GetData(3, ref runFlag);

            // With no indices given, only frame 0 is extracted.
            if (frameIndices == null || frameIndices.Count == 0)
            {
                frameIndices = new List<int> { 0 };
            }

            // With no video, all outputs are cleared and the component returns before any folder
            // is created.
            if (string.IsNullOrEmpty(videoPath))
            {
                Message = "Waiting for Video";
                DA.SetData(0, null);
                DA.SetDataList(1, imagesPath);
                DA.SetDataList(2, frameNames);
                DA.SetData(3, time);
                return;
            }

            if (!File.Exists(videoPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Video file does not exist.");
                DA.SetData(0, null);
                DA.SetDataList(1, imagesPath);
                DA.SetDataList(2, frameNames);
                DA.SetData(3, time);
                return;
            }

            if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
            {
                string tempDir = Path.GetTempPath();
                // The folder name carries a second-resolution timestamp, for example VideoFrames_
                // followed by yyyyMMdd_HHmmss, so solves in the same second share one folder.
                string folderName = "VideoFrames_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                outputDir = Path.Combine(tempDir, folderName);
                try
                {
                    Directory.CreateDirectory(outputDir);
                }
                catch (Exception ex)
                {
                    // Returns without setting any output.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not create temporary folder: " + ex.Message);
                    return;
                }
            }

            // The JSON file name is fixed, so each run into the same directory overwrites it.
            jsonFilePath = Path.Combine(outputDir, "IMG_Dataframe.json");
            // Timing starts before the Run check; the time text is set only when a run reaches the
            // end.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            if (runFlag)
            {
                try
                {
                    using (var capture = new VideoCapture(videoPath, VideoCaptureAPIs.ANY))
                    {
                        if (!capture.IsOpened())
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not open video.");
                            return;
                        }

                        // For example 300 frames at 30 fps gives a duration of 10 seconds, shown
                        // in the component message.
                        int totalFrames = capture.FrameCount;
                        double fps = capture.Fps;
                        double duration = totalFrames / fps;

                        HashSet<int> uniqueIndices = new HashSet<int>();
                        foreach (var idx in frameIndices)
                        {
                            // Out-of-range indices are pulled to the nearest end; with 100 frames,
                            // -5 becomes 0 and 250 becomes 99.
                            int validIdx = idx;

                            if (validIdx < 0)
                            {
                                validIdx = 0;
                            }

                            if (validIdx >= totalFrames)
                            {
                                validIdx = totalFrames - 1;
                            }

                            uniqueIndices.Add(validIdx);
                        }
                        List<int> extractionList = uniqueIndices.OrderBy(x => x).ToList();

                        // Compares counts only, so any shrinkage from clamping or duplicates
                        // raises the warning; for example the indices {-5, 0} both map to 0, and
                        // the count drops from 2 to 1.
                        if (extractionList.Count < frameIndices.Count)
                        {

                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Some frame indices were out of range and were adjusted to fit the video frames (0-{totalFrames - 1}).");
                        }

                        Message = $"FPS = {Math.Round(fps, 1)}\nDuration = {Math.Round(duration, 1)} sec.\nExtracting {extractionList.Count} frame(s)";

                        var jsonData = new List<Dictionary<string, string>>();

                        foreach (var frameIndex in extractionList)
                        {
                            // Seeks to each frame before reading it; the ascending order means
                            // each seek moves forward through the file.
                            capture.Set(VideoCaptureProperties.PosFrames, frameIndex);

                            using (var frameMat = new Mat())
                            {
                                // A failed or empty read is skipped, so that index appears in
                                // neither the outputs nor the JSON.
                                if (!capture.Read(frameMat) || frameMat.Empty())
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Could not read frame at index {frameIndex}");
                                    continue;
                                }

                                // Files are named by frame index, for example Frame_15.jpg, so
                                // names stay the same across runs into the same folder.
                                string frameFileName = $"Frame_{frameIndex}";
                                string imagePath = Path.Combine(outputDir, frameFileName + ".jpg");
                                frameMat.SaveImage(imagePath);

                                frameNames.Add(frameFileName);
                                imagesPath.Add(imagePath);

                                // Every entry is stored as text; WriteJsonFile writes Frame_Index
                                // unquoted so it reads as a number.
                                jsonData.Add(new Dictionary<string, string>
                                {
                                    { "Frame", frameFileName },
                                    { "Frame_Index", frameIndex.ToString() },
                                    { "Frame_Path", imagePath }
                                });
                            }
                        }

                        // Written even when no frame was read, giving an empty frames array.
                        WriteJsonFile(jsonFilePath, jsonData);

                        stopwatch.Stop();
                        // For example "Execution time: 1.23 seconds". After an exception the text
                        // stays a single space.
                        time = "Execution time: " + stopwatch.Elapsed.TotalSeconds.ToString("0.00") + " seconds";
                    }
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                }
            }

            DA.SetData(0, jsonFilePath);
            DA.SetDataList(1, imagesPath);
            DA.SetDataList(2, frameNames);
            DA.SetData(3, time);
        }

        /// <summary>
        /// Builds the JSON by hand: one object holding a "frames" array with one entry per line,
        /// commas between entries but none after the last. Frame and Frame_Path are escaped and
        /// quoted, while Frame_Index is written bare as a number.
        /// </summary>
        private void WriteJsonFile(string filePath, List<Dictionary<string, string>> data)
        {
            var jsonBuilder = new StringBuilder();
            jsonBuilder.AppendLine("{");
            jsonBuilder.AppendLine("  \"frames\": [");

            for (int i = 0; i < data.Count; i++)
            {
                jsonBuilder.Append("    {");
                jsonBuilder.Append($"\"Frame\": \"{EscapeJson(data[i]["Frame"])}\", ");
                jsonBuilder.Append($"\"Frame_Index\": {data[i]["Frame_Index"]}, ");
                jsonBuilder.Append($"\"Frame_Path\": \"{EscapeJson(data[i]["Frame_Path"])}\"");
                jsonBuilder.Append("}");

                if (i < data.Count - 1)
                {
                    jsonBuilder.AppendLine(",");
                }
                else
                {
                    jsonBuilder.AppendLine();
                }
            }

            jsonBuilder.AppendLine("  ]");
            jsonBuilder.AppendLine("}");
            File.WriteAllText(filePath, jsonBuilder.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so a path like C:\a becomes C:\\a.
        /// Reversing the order would double the backslash that escapes each quote.
        /// </summary>
        private string EscapeJson(string str)
        {
            return str.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => Resources.VideoSplit;

        public override Guid ComponentGuid => new Guid("806926A3-245A-4388-AA3C-BB5DB36D3E9B");

        public override bool IsPreviewCapable => true;
    }
}
