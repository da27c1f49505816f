/*
 * Holds the per-image data used when matching images by features. ImageRelation records one
 * matched pair of image indices with a line, a confidence and a method label. ImageNode keeps an
 * image's keypoints and descriptor matrices in plain, edge and normalized sets, plus a histogram,
 * bounds and its own copy of the source image. ComparisonCache remembers which unordered index
 * pairs have been tried and which of them succeeded, so a pair is not compared twice.
 */
using Grasshopper.Kernel;
using OpenCvSharp;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using _Drawing = System.Drawing;
using Point3d = Rhino.Geometry.Point3d;

namespace StreetDataInsight
{
    public struct ImageRelation
    {
        public int SourceIndex;
        public int TargetIndex;
        public Line MatchLine;
        public double Confidence;
        public string Method;

        public ImageRelation(int source, int target, Line line, double confidence, string method)
        {
            SourceIndex = source;
            TargetIndex = target;
            MatchLine = line;
            Confidence = confidence;
            Method = method;
        }
    }

    public class ImageNode {

        /// <summary>
        /// Filled only by CacheOriginalImage; stays null until then, and Dispose releases it.
        /// </summary>
        private Mat _cachedOriginalImage;
        private double _imageWidth;
        private double _imageHeight;

        public int Index { get; set; }
        /// <summary>
        /// Not updated when Bounds changes; call CalculateCentroid after setting Bounds.
        /// </summary>
        public Point3d Centroid { get; private set; }
        public Rectangle3d Bounds { get; set; }
        public KeyPoint[] Keypoints { get; set; }
        public Mat Descriptors { get; set; }
        public string ImagePath { get; set; }
        public Mat ProcessedImage { get; set; }
        public int ConnectionCount { get; set; }
        public KeyPoint[] EdgeKeypoints { get; set; }
        public Mat EdgeDescriptors { get; set; }
        public KeyPoint[] NormalizedKeypoints { get; set; }
        public Mat NormalizedDescriptors { get; set; }
        public double[] Histogram { get; set; }
        /// <summary>
        /// A null Keypoints array counts as zero keypoints.
        /// </summary>
        public int KeypointCount => Keypoints?.Length ?? 0;

        /// <summary>
        /// The cutoff is strict: 9 keypoints is low-feature, 10 is not.
        /// </summary>
        public bool IsLowFeatureImage => KeypointCount < 10;

        /// <summary>
        /// Empty arrays and Mats let KeypointCount and Dispose work before any features are
        /// computed.
        /// </summary>
        public ImageNode()
        {
            Keypoints = new KeyPoint[0];
            Descriptors = new Mat();
            ProcessedImage = new Mat();
            EdgeKeypoints = new KeyPoint[0];
            EdgeDescriptors = new Mat();
            NormalizedKeypoints = new KeyPoint[0];
            NormalizedDescriptors = new Mat();
        }

        public void CalculateCentroid()
        {
            Centroid = Bounds.Center;
        }

        public void CacheOriginalImage(Mat img)
        {
            // Cloning gives the node its own copy, so the caller may release img afterwards.
            _cachedOriginalImage = img.Clone();
            _imageWidth = img.Width;
            _imageHeight = img.Height;
        }

        public Mat GetCachedImage()
        {
            // Returns the node's own Mat, not a copy, so Dispose on this node will release it.
            return _cachedOriginalImage;
        }

        public void GetImageDimensions(out double width, out double height)
        {
            // Both are zero until CacheOriginalImage has run.
            width = _imageWidth;
            height = _imageHeight;
        }

        /// <summary>
        /// The class does not implement IDisposable, so using blocks will not call this; owners
        /// must call it explicitly.
        /// </summary>
        public void Dispose()
        {
            Descriptors?.Dispose();
            EdgeDescriptors?.Dispose();
            NormalizedDescriptors?.Dispose();
            ProcessedImage?.Dispose();
            _cachedOriginalImage?.Dispose();
        }
    }

    /// <summary>
    /// Cache for feature matching results between image pairs
    /// </summary>
    public class ComparisonCache
    {
        private HashSet<string> _attemptedPairs = new HashSet<string>();
        /// <summary>
        /// Every successful key is also in _attemptedPairs, because MarkAttempted adds to both.
        /// </summary>
        private HashSet<string> _successfulPairs = new HashSet<string>();

        public int AttemptedCount => _attemptedPairs.Count;
        public int SuccessfulCount => _successfulPairs.Count;

        private string GetKey(int idx1, int idx2)
        {
            // Always store with smaller index first for consistency
            int min = Math.Min(idx1, idx2);
            int max = Math.Max(idx1, idx2);
            // For example, (7, 3) and (3, 7) both give the key "3-7".
            return $"{min}-{max}";
        }

        public bool HasBeenAttempted(int idx1, int idx2)
        {
            return _attemptedPairs.Contains(GetKey(idx1, idx2));
        }

        public bool WasSuccessful(int idx1, int idx2)
        {
            return _successfulPairs.Contains(GetKey(idx1, idx2));
        }

        /// <summary>
        /// Marking a pair again with success false does not remove an earlier success.
        /// </summary>
        public void MarkAttempted(int idx1, int idx2, bool success)
        {
            string key = GetKey(idx1, idx2);
            _attemptedPairs.Add(key);
            if (success)
            {
                _successfulPairs.Add(key);
            }
        }

        public void Clear()
        {
            _attemptedPairs.Clear();
            _successfulPairs.Clear();
        }
    }
}
