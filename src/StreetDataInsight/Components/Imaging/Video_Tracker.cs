/*
 * Estimates camera movement through a video by tracking corner features frame to frame and exposes
 * the results as a Grasshopper component. SolveInstance reads the inputs and refreshes cached
 * metadata for the idle message. When Run is true, it hands control to ProcessVideo, which seeks
 * through the file at a fixed frame stride and measures how far the tracked points move in a
 * horizontal band of each frame. It accumulates that motion and writes per-frame lists plus
 * normalized sample positions to the outputs. Preview frames are drawn by UpdatePreview, converted
 * by MatToBitmap and handed to PreviewWindow, which swaps them into its picture box on a 50 ms
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using OpenCvSharp;
using VideoCaptureAPIs = OpenCvSharp.VideoCaptureAPIs;
using VideoCaptureProperties = OpenCvSharp.VideoCaptureProperties;
using InterpolationFlags = OpenCvSharp.InterpolationFlags;
using ColorConversionCodes = OpenCvSharp.ColorConversionCodes;
using InputArray = OpenCvSharp.InputArray;
using OutputArray = OpenCvSharp.OutputArray;
using Point2f = OpenCvSharp.Point2f;
using Mat = OpenCvSharp.Mat;
using Size = OpenCvSharp.Size;
using TerminationCriteria = OpenCvSharp.TermCriteria;
using LineTypes = OpenCvSharp.LineTypes;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using Scalar = OpenCvSharp.Scalar;
using MatType = OpenCvSharp.MatType;
using CriteriaTypes = OpenCvSharp.CriteriaTypes;
using OpticalFlowFlags = OpenCvSharp.OpticalFlowFlags;
using DisposableObject = OpenCvSharp.DisposableObject;

namespace StreetDataInsight
{
    public class VideoTracker : GH_Component
    {
        /// <summary>
        /// Kept across solutions so repeated runs reuse one window; OpenPreviewWindow and
        /// ClosePreviewWindow are the only places that replace it.
        /// </summary>
        private PreviewWindow previewWindow;
        private bool isProcessing = false;
        /// <summary>
        /// Created fresh on every run; its token is polled once per processed frame, and
        /// RemovedFromDocument cancels it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        // Cache variables for video metadata
        private string cachedVideoPath;
        /// <summary>
        /// The cached width and height are stored already multiplied by cachedScale, so
        /// UpdateVideoCache can apply a new scale without reopening the file.
        /// </summary>
        private int cachedTotalFrames = 0;
        private double cachedFPS = 0;
        private int cachedWidth = 0;
        private int cachedHeight = 0;
        private double cachedScale = 0.5;  // Track last used scale


        public VideoTracker()
          : base("Imaging | Video Tracker", "Video Tracker",
              "Detects camera motion in a video using visual odometry.", "StreetDataInsight", "07 | Imaging")
        { }

        /// <summary>
        /// SolveInstance reads these inputs by index 0 to 5, so their order must not change.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Video", "Video", "Video file", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Count", "Cnt", "Number of samples to generate for normalization.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Scale", "Scale", "Resolution reduction factor for processing images.", GH_ParamAccess.item, 0.5);
            pManager.AddBooleanParameter("Preview", "Preview", "Display a visualization window with detected features during processing.", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Accuracy", "Acc", "Controls analysis accuracy for feature detection and tracking [0-1].", GH_ParamAccess.item, 0.5);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the video odometry analysis.", GH_ParamAccess.item, false);
            // Only the video input is optional, so an empty path ends in the "Waiting for Video"
            // message rather than a missing-input warning.
            pManager[0].Optional = true;
        }

        /// <summary>
        /// ProcessVideo fills outputs 1 to 4 with one entry per processed frame, while output 0 has
        /// exactly sampleCount entries.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Parameters", "Param", "Normalized positions [0-1] per analyzed sample.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Motion", "Motion", "Motion detected for each processed frame in pixels.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance", "Dist", "Cumulative progressive distance per frame, in pixels.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Moving", "Move", "Indicates whether significant motion is present in each frame.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Feature Tracks", "FTracks", "Number of features actively tracked per frame.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string videoPath = "";
            bool run = false;
            int sampleCount = 10;
            double scale = 0.5;
            bool showPreview = true;
            double accuracy = 0.5;

            // Returns before any cache work, so an empty path never triggers an attempt to open a
            // file.
            if (!DA.GetData(0, ref videoPath) || string.IsNullOrEmpty(videoPath))
            {
                Message = "Waiting for Video";
                return;
            }
            if (!DA.GetData(1, ref sampleCount)) return;
            if (!DA.GetData(2, ref scale)) return;
            if (!DA.GetData(3, ref showPreview)) return;
            if (!DA.GetData(4, ref accuracy)) return;
            if (!DA.GetData(5, ref run)) return;

            // Runs before the Run check so the idle message can show frame count, size and fps
            // without processing the video.
            UpdateVideoCache(videoPath, scale);

            if (!run)
            {
                if (cachedVideoPath != null)
                {
                    Message = $"Ready to Execute:\n{cachedTotalFrames} frames,\n{cachedWidth}x{cachedHeight}, {cachedFPS:F1} fps";
                }
                else
                {
                    Message = "Waiting for Video";
                }
                // Turning Run off also dismisses any preview left open by an earlier run.
                ClosePreviewWindow();
                return;
            }

            // At least two samples are required because sample positions are spread by dividing by
            // sampleCount - 1. Scale values outside (0, 1] fall back to 0.5, and accuracy is
            // clamped to [0, 1].
            sampleCount = Math.Max(2, sampleCount);
            scale = (scale <= 0 || scale > 1) ? 0.5 : scale;
            accuracy = Math.Max(0, Math.Min(1, accuracy));

            try
            {
                isProcessing = true;
                cancellationTokenSource = new CancellationTokenSource();
                var token = cancellationTokenSource.Token;

                if (showPreview)
                {
                    OpenPreviewWindow();
                    // Gives the newly shown window time to appear and handle its messages before
                    // the long frame loop starts.
                    Thread.Sleep(200);
                    Application.DoEvents();
                }

                ProcessVideo(videoPath, sampleCount, scale, showPreview, accuracy, token, DA);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
            finally
            {
                isProcessing = false;
            }
        }

        /// <summary>
        /// Processes only every skipFrames-th frame. Each processed frame is converted to an
        /// equalized gray strip, and the previous strip's feature points are followed into it with
        /// pyramidal Lucas-Kanade optical flow. The median displacement of the surviving points
        /// becomes that frame's motion. Feature coordinates are relative to the strip, not to the
        /// full frame.
        /// </summary>
        private void ProcessVideo(string videoPath, int sampleCount, double scale,
            bool showPreview, double accuracy, CancellationToken token, IGH_DataAccess DA)
        {
            using (var capture = new VideoCapture(videoPath, VideoCaptureAPIs.ANY))
            {
                if (!capture.IsOpened())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not open the video");
                    return;
                }

                int totalFrames = capture.FrameCount;
                double fps = capture.Fps;
                int scaledWidth = (int)(capture.FrameWidth * scale);
                int scaledHeight = (int)(capture.FrameHeight * scale);

                // With 1000 frames, 10 samples and accuracy 0.5 this gives skipFrames 28,
                // maxFeatureAge 15 and refreshInterval 6, so frames 0, 28, 56, up to 980 are
                // processed, which is 36 frames.
                int skipFrames = CalculateSkipFrames(totalFrames, sampleCount, accuracy);
                int maxFeatureAge = CalculateMaxFeatureAge(accuracy);
                int refreshInterval = CalculateRefreshInterval(accuracy);

                // The analysed band is the middle 40% of the scaled height; at 540 px this is rows
                // 162 to 378, 216 rows tall.
                int roiY1 = (int)(scaledHeight * 0.3);
                int roiY2 = (int)(scaledHeight * 0.7);
                int roiHeight = roiY2 - roiY1;

                var sampleFrames = new List<int>();
                for (int i = 0; i < sampleCount; i++)
                {
                    // Spreads sample frame numbers evenly from 0 to the last frame; for 1000
                    // frames and 10 samples this gives 0, 111, 222, up to 999.
                    sampleFrames.Add((int)(i * (totalFrames - 1) / (double)(sampleCount - 1)));
                }

                var frameMotions = new List<double>();
                var cumulativeDistances = new List<double>();
                var movingStatus = new List<bool>();
                var validFeatures = new List<int>();
                double cumulativeDistance = 0;

                Mat previousFrame = null;
                var trackedFeatures = new List<TrackedFeature>();
                // At accuracy 0.5 the tracker keeps up to 300 corners and reseeds when fewer than
                // 75 remain. A frame counts as moving above 2 px scaled by the scale factor, which
                // is 1 px at scale 0.5.
                int maxCorners = (int)(200 + accuracy * 200);
                double qualityLevel = 0.01;
                double minDistance = 10;
                int blockSize = 7;
                double stopMotionThreshold = 2.0 * scale;

                int refreshCounter = 0;
                int minFeaturesRequired = (int)(50 + accuracy * 50);

                for (int frameIndex = 0; frameIndex < totalFrames; frameIndex += skipFrames)
                {
                    if (token.IsCancellationRequested) break;

                    // Seeks directly to each processed frame instead of reading the frames in
                    // between.
                    capture.Set(VideoCaptureProperties.PosFrames, frameIndex);
                    Mat frame = new Mat();

                    // A failed or empty read ends the loop, so the output lists only cover the
                    // frames actually read.
                    if (!capture.Read(frame) || frame.Empty())
                    {
                        frame.Dispose();
                        break;
                    }

                    Cv2.Resize(frame, frame, new Size(scaledWidth, scaledHeight),
                               0, 0, InterpolationFlags.Linear);

                    // This submatrix is a view into the resized frame's pixels, so it must be
                    // released along with the frame. The gray conversion copies the pixels into a
                    // separate Mat.
                    Mat roi = new Mat(frame, new Rect(0, roiY1, scaledWidth, roiHeight));
                    Mat gray = new Mat();
                    Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                    // Histogram equalization evens out contrast between frames before corner
                    // detection and optical flow.
                    Cv2.EqualizeHist(gray, gray);

                    if (previousFrame == null)
                    {
                        Point2f[] corners = Cv2.GoodFeaturesToTrack(gray,
                            maxCorners, qualityLevel, minDistance, null, blockSize,
                            false, 0.04);

                        foreach (var corner in corners)
                        {
                            trackedFeatures.Add(new TrackedFeature(corner, frameIndex));
                        }

                        // Cloned because gray is disposed at the end of every iteration while the
                        // previous frame must survive until the next one.
                        previousFrame = gray.Clone();
                        frameMotions.Add(0);
                        cumulativeDistances.Add(0);
                        movingStatus.Add(false);
                        validFeatures.Add(trackedFeatures.Count);

                        if (showPreview && previewWindow != null)
                        {
                            UpdatePreview(frame, trackedFeatures, roiY1, 0, frameIndex, totalFrames,
                                         skipFrames, maxFeatureAge, refreshInterval);
                        }
                    }
                    else
                    {
                        // These entries are the same objects held in trackedFeatures, so the
                        // position, age and IsActive changes made below also apply there.
                        var activeFeatures = trackedFeatures.Where(f => f.IsActive).ToList();

                        // When every feature has been lost, the tracker reseeds from the current
                        // frame and records zero motion. The cumulative distance is carried
                        // forward unchanged.
                        if (activeFeatures.Count == 0)
                        {
                            Point2f[] freshFeatures = Cv2.GoodFeaturesToTrack(gray,
                                maxCorners, qualityLevel, minDistance, null, blockSize,
                                false, 0.04);

                            trackedFeatures.Clear();
                            foreach (var feature in freshFeatures)
                            {
                                trackedFeatures.Add(new TrackedFeature(feature, frameIndex));
                            }

                            previousFrame?.Dispose();
                            previousFrame = gray.Clone();
                            frameMotions.Add(0);
                            cumulativeDistances.Add(cumulativeDistance);
                            movingStatus.Add(false);
                            validFeatures.Add(trackedFeatures.Count);
                            roi.Dispose();
                            gray.Dispose();
                            frame.Dispose();
                            continue;
                        }

                        Point2f[] previousPoints = activeFeatures.Select(f => f.Position).ToArray();

                        // CalcOpticalFlowPyrLK takes the points as an N x 1 two-channel float
                        // matrix, so the positions are packed one per row.
                        Mat previousPointsMat = new Mat(previousPoints.Length, 1, MatType.CV_32FC2);
                        for (int i = 0; i < previousPoints.Length; i++)
                        {
                            previousPointsMat.Set(i, 0, new Vec2f(previousPoints[i].X, previousPoints[i].Y));
                        }

                        Mat nextPointsMat = new Mat();
                        Mat status = new Mat();
                        Mat err = new Mat();

                        // Uses a 21 x 21 search window over 3 pyramid levels, stopping a point
                        // after 30 iterations or when it moves less than 0.01 between iterations.
                        Cv2.CalcOpticalFlowPyrLK(
                            previousFrame, gray,
                            previousPointsMat, nextPointsMat,
                            status, err,
                            new Size(21, 21),
                            maxLevel: 3,
                            new TerminationCriteria(CriteriaTypes.Count | CriteriaTypes.Eps, 30, 0.01),
                            flags: OpticalFlowFlags.None,
                            minEigThreshold: 0.0001);

                        List<double> motions = new List<double>();
                        for (int i = 0; i < activeFeatures.Count; i++)
                        {
                            // A status byte of 1 means a flow vector was found for point i. Row i
                            // lines up with activeFeatures[i] because both come from the same list
                            // in the same order.
                            if (status.Get<byte>(i, 0) == 1)
                            {
                                Vec2f nextPoint = nextPointsMat.Get<Vec2f>(i, 0);
                                OpenCvSharp.Point2f nextPoint2f = new OpenCvSharp.Point2f(nextPoint.Item0, nextPoint.Item1);

                                // Validar que las coordenadas están dentro del frame
                                if (nextPoint2f.X >= 0 && nextPoint2f.X < scaledWidth &&
                                    nextPoint2f.Y >= 0 && nextPoint2f.Y < roiHeight)
                                {
                                    double dx = nextPoint2f.X - activeFeatures[i].Position.X;
                                    double dy = nextPoint2f.Y - activeFeatures[i].Position.Y;
                                    double distance = Math.Sqrt(dx * dx + dy * dy);

                                    // Displacements of 50 px or more are treated as tracking
                                    // errors: the feature is dropped and the jump is not counted
                                    // as motion.
                                    if (distance < 50)
                                    {
                                        activeFeatures[i].Position = nextPoint2f;
                                        activeFeatures[i].Age++;
                                        motions.Add(distance);

                                        // Features are retired once they exceed the
                                        // accuracy-derived age, so older tracks are replaced by
                                        // fresh corners at the next refresh.
                                        if (maxFeatureAge > 0 && activeFeatures[i].Age > maxFeatureAge)
                                        {
                                            activeFeatures[i].IsActive = false;
                                        }
                                    }
                                    else
                                    {
                                        activeFeatures[i].IsActive = false;
                                    }
                                }
                                else
                                {
                                    // Punto fuera del ROI
                                    activeFeatures[i].IsActive = false;
                                }
                            }
                            else
                            {
                                activeFeatures[i].IsActive = false;
                            }
                        }


                        previousPointsMat.Dispose();
                        nextPointsMat.Dispose();
                        status.Dispose();
                        err.Dispose();

                        // Removing inactive features here means the counts reported below, and the
                        // refresh threshold, only consider features that are still being tracked.
                        trackedFeatures.RemoveAll(f => !f.IsActive);

                        double frameMotion = 0;
                        // The median resists outliers. With an even count, the upper middle value
                        // is used, so sorted motions 1, 2, 3, 4 give 3.
                        if (motions.Count > 0)
                        {
                            motions.Sort();
                            frameMotion = motions[motions.Count / 2];
                        }

                        cumulativeDistance += frameMotion;

                        frameMotions.Add(frameMotion);
                        cumulativeDistances.Add(cumulativeDistance);
                        movingStatus.Add(frameMotion > stopMotionThreshold);
                        validFeatures.Add(trackedFeatures.Count);

                        refreshCounter++;
                        // New corners are added every refreshInterval processed frames, or sooner
                        // when the number of live features drops below minFeaturesRequired.
                        if (refreshCounter >= refreshInterval || trackedFeatures.Count < minFeaturesRequired)
                        {
                            // The mask is 255 everywhere except filled circles of radius
                            // minDistance around existing features, so new corners are not placed
                            // on top of points already being tracked.
                            Mat mask = Mat.Ones(roiHeight, scaledWidth, MatType.CV_8UC1) * 255;
                            foreach (var tf in trackedFeatures)
                            {
                                Cv2.Circle(mask, new Point((int)tf.Position.X, (int)tf.Position.Y),
                                          (int)minDistance, new Scalar(0), -1);
                            }

                            // Only fills the gap up to maxCorners; if tracking already holds that
                            // many, no detection runs.
                            int featuresToFind = maxCorners - trackedFeatures.Count;
                            if (featuresToFind > 0)
                            {
                                Point2f[] newCorners = Cv2.GoodFeaturesToTrack(gray,
                                    featuresToFind, qualityLevel, minDistance, mask,
                                    blockSize, false, 0.04);

                                if (newCorners != null)
                                {
                                    foreach (var corner in newCorners)
                                    {
                                        trackedFeatures.Add(new TrackedFeature(corner, frameIndex));
                                    }
                                }
                            }

                            mask.Dispose();
                            refreshCounter = 0;
                        }

                        // Because frameIndex is always a multiple of skipFrames, this condition
                        // holds on every other processed frame.
                        if (showPreview && previewWindow != null && frameIndex % (skipFrames * 2) == 0)
                        {
                            UpdatePreview(frame, trackedFeatures, roiY1, frameMotion, frameIndex, totalFrames,
                                         skipFrames, maxFeatureAge, refreshInterval);
                        }

                        Message = $"Processing Video:\nSample {frameIndex / skipFrames + 1}/{sampleFrames.Count} frames | Active Features: {trackedFeatures.Count}";

                        // The current strip becomes the reference image for the next optical flow
                        // step.
                        previousFrame?.Dispose();
                        previousFrame = gray.Clone();

                        // Pumps window messages only when frameIndex is a multiple of 30; with a
                        // stride of 28 that first happens at frame 420.
                        if (frameIndex % 30 == 0)
                        {
                            Application.DoEvents();
                        }
                    }

                    roi.Dispose();
                    gray.Dispose();
                    frame.Dispose();
                }

                previousFrame?.Dispose();

                var normalized = new List<double>();
                // Using 1 when there was no motion avoids dividing by zero, and in that case every
                // normalized value is 0.
                double maxCumulative = cumulativeDistance > 0 ? cumulativeDistance : 1;

                foreach (var frameIndex in sampleFrames)
                {
                    // Maps a sample's frame number to the index of the processed frame that covers
                    // it; with stride 28, sample frame 111 uses entry 3 (frame 84). The Min keeps
                    // the last sample inside the list when reading stopped early.
                    int motionIndex = Math.Min(frameIndex / skipFrames, cumulativeDistances.Count - 1);
                    normalized.Add(cumulativeDistances[motionIndex] / maxCumulative);
                }

                DA.SetDataList(0, normalized);
                DA.SetDataList(1, frameMotions);
                DA.SetDataList(2, cumulativeDistances);
                DA.SetDataList(3, movingStatus);
                DA.SetDataList(4, validFeatures);

                // The feature figure is the sum of per-frame live-feature counts, not a count of
                // distinct features.
                Message = $"Processing Completed:\nFrames analyzed: {cumulativeDistances.Count}\nTotal Motion: {cumulativeDistance:F1} px\nFeatures tracked: {validFeatures.Sum()}";
            }
        }

        /// <summary>
        /// Higher accuracy plans more processed frames per sample, from 2 at accuracy 0 to 5 at
        /// accuracy 1. The stride is capped at totalFrames / 10 so that at least about ten frames
        /// are processed; for clips shorter than 10 frames, the stride is 1.
        /// </summary>
        private int CalculateSkipFrames(int totalFrames, int sampleCount, double accuracy)
        {
            double framesPerSample = 2.0 + (accuracy * 3.0);
            int skipFrames = (int)Math.Max(1, totalFrames / (sampleCount * framesPerSample));

            return Math.Max(1, Math.Min(skipFrames, Math.Max(1, totalFrames / 10)));
        }

        /// <summary>
        /// Ranges from 5 processed frames at accuracy 0 to 25 at accuracy 1.
        /// </summary>
        private int CalculateMaxFeatureAge(double accuracy)
        {
            return (int)(5 + accuracy * 20);
        }

        /// <summary>
        /// Ranges from reseeding every 10 processed frames at accuracy 0 to every 2 at accuracy 1,
        /// and never drops below 2.
        /// </summary>
        private int CalculateRefreshInterval(double accuracy)
        {
            return Math.Max(2, (int)(10 - accuracy * 8));
        }

        /// <summary>
        /// Opens the file only when the path differs from the cached one or the last open failed. A
        /// scale-only change rescales the stored dimensions instead of reopening the video.
        /// </summary>
        private void UpdateVideoCache(string videoPath, double scale)
        {
            // Validar scale
            if (scale < 0.1) scale = 0.1;
            // The clamp here is to [0.1, 1], which is separate from the fallback to 0.5 that
            // SolveInstance applies before processing.
            if (scale > 1.0) scale = 1.0;

            // More comprehensive change detection
            if (string.IsNullOrEmpty(videoPath) || videoPath != cachedVideoPath)
            {
                // video change, reset cache
                cachedVideoPath = null;
                // Clearing the cached path here is what makes the next block reopen the file.
                cachedTotalFrames = 0;
                cachedFPS = 0;
                cachedWidth = 0;
                cachedHeight = 0;
            }

            // only update if path valid and different
            if (cachedVideoPath == null && !string.IsNullOrEmpty(videoPath))
            {
                try
                {
                    using (var capture = new VideoCapture(videoPath, VideoCaptureAPIs.ANY))
                    {
                        if (!capture.IsOpened())
                            throw new Exception("Cannot open video file");

                        cachedTotalFrames = capture.FrameCount;
                        cachedFPS = capture.Fps;
                        cachedWidth = Math.Max(1, (int)(capture.FrameWidth * scale));
                        cachedHeight = Math.Max(1, (int)(capture.FrameHeight * scale));
                        cachedVideoPath = videoPath;
                        cachedScale = scale;
                    }
                }
                catch
                {
                    // On failure the path stays null, so the idle message reads "Waiting for
                    // Video" and the next solution tries to open the file again.
                    cachedVideoPath = null;
                }
            }
            // scaling change
            else if (Math.Abs(scale - cachedScale) > 0.00001)
            {
                // Recovers the full-size dimensions and reapplies the new factor: 960 px cached at
                // 0.5 becomes 480 px at 0.25.
                double oldScale = (cachedScale > 0) ? cachedScale : 0.5;
                cachedWidth = Math.Max(1, (int)(cachedWidth / oldScale * scale));
                cachedHeight = Math.Max(1, (int)(cachedHeight / oldScale * scale));
                cachedScale = scale;
            }
        }

        /// <summary>
        /// Reuses an existing window, so repeated runs draw into the same form unless the user
        /// closed it.
        /// </summary>
        private void OpenPreviewWindow()
        {
            if (previewWindow == null || previewWindow.IsDisposed)
            {
                previewWindow = new PreviewWindow();
                previewWindow.Show();
            }
        }

        private void ClosePreviewWindow()
        {
            if (previewWindow != null && !previewWindow.IsDisposed)
            {
                previewWindow.Close();
                // Setting the field to null lets OpenPreviewWindow create a new window on the next
                // run.
                previewWindow = null;
            }
        }

        /// <summary>
        /// Draws on a clone so the frame used for tracking is left unchanged. Feature y values are
        /// shifted down by roiY1 because tracking works in strip coordinates. Drawing errors are
        /// swallowed, so a preview failure never stops the analysis.
        /// </summary>
        private void UpdatePreview(Mat frame, List<TrackedFeature> features, int roiY1,
            double motion, int currentFrame, int totalFrames, int skipFrames,
            int maxFeatureAge, int refreshInterval)
        {
            if (previewWindow == null || previewWindow.IsDisposed) return;

            try
            {
                Mat display = frame.Clone();

                var font = HersheyFonts.HersheySimplex;
                double fontScale = 0.5;
                int fontThickness = 1;
                var fontColor = new Scalar(255, 255, 255);
                int lineThickness = 2;
                int dashLength = 10;

                var lineStart = new Point(0, roiY1);
                var lineEnd = new Point(frame.Width, roiY1);
                // The 0.4 factor matches the 30% to 70% band used in ProcessVideo, so the dashed
                // rectangle outlines the analysed strip.
                int roiBottomY = roiY1 + (int)(frame.Height * 0.4);
                var lineBottomStart = new Point(0, roiBottomY);
                var lineBottomEnd = new Point(frame.Width, roiBottomY);

                // Walks along the segment in steps of twice the dash length and draws one dash at
                // each step, with the last dash cut off at the end point.
                Action<Mat, Point, Point, Scalar, int, int> drawDashedLine = (img, pt1, pt2, color, thickness, dashLen) =>
                {
                    double length = Math.Sqrt(Math.Pow(pt2.X - pt1.X, 2) + Math.Pow(pt2.Y - pt1.Y, 2));
                    double xSeg = (pt2.X - pt1.X) / length;
                    double ySeg = (pt2.Y - pt1.Y) / length;

                    for (int i = 0; i < length; i += dashLen * 2)
                    {
                        var start = new Point(
                            (int)(pt1.X + xSeg * i),
                            (int)(pt1.Y + ySeg * i)
                        );
                        var end = new Point(
                            (int)(pt1.X + xSeg * Math.Min(i + dashLen, length)),
                            (int)(pt1.Y + ySeg * Math.Min(i + dashLen, length))
                        );

                        Cv2.Line(img, start, end, color, thickness);
                    }
                };

                var roiLineColor = new Scalar(0, 0, 255);
                drawDashedLine(display, lineStart, lineEnd, roiLineColor, lineThickness, dashLength);
                drawDashedLine(display, lineEnd, lineBottomEnd, roiLineColor, lineThickness, dashLength);
                drawDashedLine(display, lineBottomEnd, lineBottomStart, roiLineColor, lineThickness, dashLength);
                drawDashedLine(display, lineBottomStart, lineStart, roiLineColor, lineThickness, dashLength);

                // Age labels are drawn only for features older than a third of the maximum age,
                // which is 5 when the maximum is 15.
                int maxLabelAge = maxFeatureAge / 3;

                foreach (var feature in features.Where(f => f.IsActive))
                {
                    Point center = new Point((int)feature.Position.X,
                        (int)feature.Position.Y + roiY1);

                    // Shifts the dot color from green toward red as a feature ages. With max age
                    // 15, the step is 255 / 15 = 17, so age 10 gives 170 and the BGR color (0, 85,
                    // 170).
                    int age = Math.Min(255, feature.Age * (255 / Math.Max(1, maxFeatureAge)));
                    Scalar color = new Scalar(0, 255 - age, age);

                    Cv2.Circle(display, center, 3, color, -1);

                    if (feature.Age > maxLabelAge)
                    {
                        string ageText = feature.Age.ToString();
                        Cv2.PutText(display, ageText, new Point(center.X + 5, center.Y - 5),
                                    font, fontScale, color, fontThickness);
                    }
                }

                int activeFeatures = features.Count(f => f.IsActive);
                double avgAge = activeFeatures > 0 ? features.Where(f => f.IsActive).Average(f => f.Age) : 0;

                string text1 = $"Frame: {currentFrame}/{totalFrames} | Motion: {motion:F2} px | Features: {activeFeatures} | Avg Age: {avgAge:F1}";
                string text2 = $"Skip: {skipFrames} | MaxAge: {maxFeatureAge} | Refresh: {refreshInterval}";

                Cv2.PutText(display, text1, new Point(10, 30), font, fontScale, fontColor, fontThickness);
                Cv2.PutText(display, text2, new Point(10, 60), font, fontScale, fontColor, fontThickness);

                // Ownership of the bitmap passes to the window, which disposes it once it is
                // replaced; only the Mat clone is disposed here.
                Bitmap bitmap = MatToBitmap(display);
                previewWindow.UpdateImage(bitmap);

                display.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects an 8-bit, three-channel Mat. Rows are copied one by one because the Mat step and
        /// the bitmap stride can differ, since bitmap rows are padded to a multiple of 4 bytes.
        /// </summary>
        private unsafe Bitmap MatToBitmap(Mat mat)
        {
            int width = mat.Width;
            int height = mat.Height;

            Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                bitmap.PixelFormat
            );

            byte* bitmapPtr = (byte*)bitmapData.Scan0;
            byte* matPtr = (byte*)mat.DataPointer;

            int matStep = (int)mat.Step();
            int bitmapStride = bitmapData.Stride;

            for (int y = 0; y < height; y++)
            {
                byte* matRow = matPtr + (y * matStep);
                byte* bitmapRow = bitmapPtr + (y * bitmapStride);

                for (int x = 0; x < width; x++)
                {
                    // Mat es BGR, Bitmap es BGR - copia directa sin conversión
                    bitmapRow[x * 3] = matRow[x * 3];       // B
                    bitmapRow[x * 3 + 1] = matRow[x * 3 + 1]; // G
                    bitmapRow[x * 3 + 2] = matRow[x * 3 + 2]; // R
                }
            }

            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        /// <summary>
        /// Closing the window and cancelling the token lets a run that is still pumping messages
        /// stop at its next frame check.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            base.RemovedFromDocument(document);
            ClosePreviewWindow();
            cancellationTokenSource?.Cancel();
        }

        public override bool IsPreviewCapable
        {
            get { return true; }
        }
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => Properties.Resources.RecorridoSV;
        /// <summary>
        /// This GUID identifies the component in saved definitions, so it must stay the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{9BDE54E4-1B33-45C7-A151-B38741C862D7}");
    }

    /// <summary>
    /// Decouples frame production from display. Callers hand bitmaps to UpdateImage from the
    /// processing code, and a timer moves the newest one into the picture box on the UI thread.
    /// </summary>
    public class PreviewWindow : Form
    {
        private PictureBox pictureBox;
        private System.Threading.Timer updateTimer;
        /// <summary>
        /// Holds at most one frame waiting to be shown, guarded by imageLock because the timer
        /// callback and UpdateImage can run on different threads.
        /// </summary>
        private Bitmap pendingImage;
        private object imageLock = new object();

        public PreviewWindow()
        {
            this.Text = "Imaging | Video Tracker";
            this.Width = 1200;
            this.Height = 800;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = Properties.Resources.SDI;
            this.ShowInTaskbar = true;
            this.TopLevel = true;

            pictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Black
            };
            this.Controls.Add(pictureBox);

            // Fires every 50 ms on a thread-pool thread, starting immediately, so UpdateUI must
            // marshal itself onto the UI thread.
            updateTimer = new System.Threading.Timer(UpdateUI, null, 0, 50);

            this.Shown += (s, e) =>
            {
                this.Icon = Properties.Resources.SDI;
                this.Refresh();
            };
        }

        /// <summary>
        /// If a frame is still waiting, it is disposed and replaced, so only the newest frame is
        /// ever shown and frames can be skipped under load.
        /// </summary>
        public void UpdateImage(Bitmap bitmap)
        {
            lock (imageLock)
            {
                pendingImage?.Dispose();
                pendingImage = bitmap;
            }
        }

        /// <summary>
        /// Re-enters itself through Invoke when called off the UI thread. Exceptions from Invoke
        /// are ignored, for example when the form is already closing, so the timer thread never
        /// sees them.
        /// </summary>
        private void UpdateUI(object state)
        {
            if (InvokeRequired)
            {
                try
                {
                    this.Invoke(new Action<object>(UpdateUI), state);
                }
                catch
                {
                    // Ignore
                }
                return;
            }

            lock (imageLock)
            {
                if (pendingImage != null)
                {
                    // The previous image is disposed only after the new one is assigned, so the
                    // picture box never holds a disposed bitmap.
                    var oldImage = pictureBox.Image;
                    pictureBox.Image = pendingImage;
                    oldImage?.Dispose();
                    pendingImage = null;
                }
            }
        }

        /// <summary>
        /// Stops the timer first so no further UI update runs while the images are being disposed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            updateTimer?.Dispose();
            pictureBox?.Image?.Dispose();
            pendingImage?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
