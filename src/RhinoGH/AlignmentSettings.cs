/*
 * Holds alignment settings: an axis frame plus X/Y/Z on-off flags for each kind of transform, and
 * a record that pairs a source bound with a target bound through lists of points. GetDefault sets
 * the frame to the world unit axes and switches on only the Translation X and Y flags and the
 * Rotation Z flag.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace StreetDataInsight
{
    public class AlignmentSettings
    {
        public PlaneConfig Plane { get; set; }
        public TransformConfig Translation { get; set; }
        public TransformConfig Scale { get; set; }
        public TransformConfig Rotation { get; set; }
        public TransformConfig Shear { get; set; }
        public TransformConfig Mirror { get; set; }
        public TransformConfig Perspective { get; set; }

        /// <summary>
        /// Builds new objects on every call, so a caller can change the result without affecting
        /// later defaults.
        /// </summary>
        public static AlignmentSettings GetDefault()
        {
            return new AlignmentSettings
            {
                Plane = new PlaneConfig
                {
                    XAxis = new double[] { 1, 0, 0 },
                    YAxis = new double[] { 0, 1, 0 },
                    ZAxis = new double[] { 0, 0, 1 }
                },
                Translation = new TransformConfig { X = true, Y = true, Z = false },
                Scale = new TransformConfig { X = false, Y = false, Z = false },
                Rotation = new TransformConfig { X = false, Y = false, Z = true },
                Shear = new TransformConfig { X = false, Y = false, Z = false },
                Mirror = new TransformConfig { X = false, Y = false, Z = false },
                Perspective = new TransformConfig { X = false, Y = false, Z = false }
            };
        }

        public class PlaneConfig
        {
            /// <summary>
            /// Each axis is a bare array of three numbers, and nothing here checks its length or
            /// that the axes are perpendicular.
            /// </summary>
            public double[] XAxis { get; set; }
            public double[] YAxis { get; set; }
            public double[] ZAxis { get; set; }
        }

        public class TransformConfig
        {
            /// <summary>
            /// A TransformConfig created directly, not through GetDefault, has all three flags
            /// false.
            /// </summary>
            public bool X { get; set; }
            public bool Y { get; set; }
            public bool Z { get; set; }
        }
    }

    /// <summary>
    /// Represents a correspondence between source bounds and target bound.
    /// Each source can have multiple representative points for matching.
    /// </summary>
    public class BoundCorrespondence
    {
        public int SourceBoundIndex { get; set; }
        public int TargetBoundIndex { get; set; }
        public List<Point3d> SourcePoints { get; set; }
        public List<Point3d> TargetPoints { get; set; }

        /// <summary>
        /// The lists start empty rather than null, so points can be added at once, while both
        /// indices start at 0.
        /// </summary>
        public BoundCorrespondence()
        {
            SourcePoints = new List<Point3d>();
            TargetPoints = new List<Point3d>();
        }
    }
}
