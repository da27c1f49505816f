using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace StreetDataInsight
{
    /// <summary>
    /// For each camera heading, finds the plane that heading hits in a 512 x 256 plane-index map.
    /// It returns the heading that faces that plane's normal. The Heading, PlaneIndex and UV
    /// outputs share paths and item order, one item per input heading.
    /// </summary>
    public class HeadingAligner : GH_Component
    {
        /// <summary>
        /// The same sizes also appear as the literals 511, 255 and 512 in HeadingPitchToPixel and
        /// GetPlaneIndexAtPixel, so change them together.
        /// </summary>
        private const int DEPTH_MAP_WIDTH = 512;
        private const int DEPTH_MAP_HEIGHT = 256;

        public HeadingAligner()
            : base("PointCloud | Heading Aligner",
                   "Heading Aligner",
                   "Calculate the heading orientation aligned with a plane on the depth map.",
                   "StreetDataInsight",
                   "08 | PointCloud")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter(
                "Map",
                "Map",
                "Plane assignment for every pixel.",
                GH_ParamAccess.tree);

            pManager.AddNumberParameter(
                "Planes",
                "Plne",
                "Plane normals [nx,ny,nz] from depth maps.",
                GH_ParamAccess.tree);

            pManager.AddNumberParameter(
                "Heading",
                "Hdg",
                "Camera heading angle in degrees (0° = North, 90° = East) (Default is 0).",
                GH_ParamAccess.tree);

            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Heading",
                "Hdg",
                "Aligned camera heading angle (in degrees) to view surface perpendicularly.",
                GH_ParamAccess.tree);

            pManager.AddIntegerParameter(
                "PlaneIndex",
                "PlnIdx",
                "Index of the plane the camera is pointing at.",
                GH_ParamAccess.tree);

            pManager.AddPointParameter(
                "UV",
                "UV",
                "UV coordinates in the depth map where camera is pointing.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Integer> mapTree = new GH_Structure<GH_Integer>();
            GH_Structure<GH_Number> planesTree = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> headingTree = new GH_Structure<GH_Number>();

            // Try to get trees, but initialize as empty if not provided or if they were left empty
            if (!DA.GetDataTree(0, out mapTree) || mapTree == null)
            {
                mapTree = new GH_Structure<GH_Integer>();
            }
            if (!DA.GetDataTree(1, out planesTree) || planesTree == null)
            {
                planesTree = new GH_Structure<GH_Number>();
            }
            // With no heading input, each map branch gets a single heading of 0, so every branch
            // yields exactly one result.
            if (!DA.GetDataTree(2, out headingTree) || headingTree == null)
            {
                headingTree = new GH_Structure<GH_Number>();

                // Create zero default heading for each branch in the map tree
                for (int i = 0; i < mapTree.PathCount; i++)
                {
                    GH_Path path = mapTree.Paths[i];
                    var defaultHeading = new List<GH_Number> { new GH_Number(0.0) };
                    headingTree.AppendRange(defaultHeading, path);
                }
            }

            // Prepare output trees
            GH_Structure<GH_Number> headingOutTree = new GH_Structure<GH_Number>();
            GH_Structure<GH_Integer> planeIndexTree = new GH_Structure<GH_Integer>();
            GH_Structure<GH_Point> uvCoordsTree = new GH_Structure<GH_Point>();

            // Process each branch
            for (int branchIdx = 0; branchIdx < mapTree.PathCount; branchIdx++)
            {
                GH_Path path = mapTree.Paths[branchIdx];
                // Planes and headings are looked up by the map branch's path. Branches that exist
                // only in those inputs are never processed.
                List<GH_Integer> depthMapArray = mapTree.get_Branch(path) as List<GH_Integer>;
                List<GH_Number> planeNormalsArray = planesTree.get_Branch(path) as List<GH_Number>;
                List<GH_Number> cameraHeadings = headingTree.get_Branch(path) as List<GH_Number>;

                // Validate inputs
                if (depthMapArray == null)
                {
                    depthMapArray = new List<GH_Integer>(new GH_Integer[DEPTH_MAP_WIDTH * DEPTH_MAP_HEIGHT]);
                }
                if (planeNormalsArray == null)
                {
                    planeNormalsArray = new List<GH_Number>();
                }
                if (cameraHeadings == null || cameraHeadings.Count == 0)
                {
                    cameraHeadings = new List<GH_Number> { new GH_Number(0.0) };
                }

                // Ensure depth map has correct size
                const int expectedMapSize = DEPTH_MAP_WIDTH * DEPTH_MAP_HEIGHT;
                // A map of any other length is replaced by an all-null map, which reads as all
                // zeros. Every heading then falls back to its input bearing with index 0.
                if (depthMapArray.Count != expectedMapSize)
                {
                    depthMapArray = new List<GH_Integer>(new GH_Integer[expectedMapSize]);
                }

                // Convert depth map array to int array for easier access
                int[] mapArray = new int[depthMapArray.Count];
                for (int i = 0; i < depthMapArray.Count; i++)
                {
                    // Null entries read as 0, the same value treated below as no plane.
                    mapArray[i] = depthMapArray[i]?.Value ?? 0;
                }

                // Parse plane normals array (should be flat array of [nx, ny, nz] triplets)
                var planes = new List<PlaneData>();
                // Normals arrive as flat x, y, z triplets, and a trailing one or two values are
                // ignored, e.g. 7 numbers give 2 planes.
                int numPlanes = planeNormalsArray.Count / 3;

                for (int i = 0; i < numPlanes; i++)
                {
                    if (i * 3 + 2 < planeNormalsArray.Count)
                    {
                        planes.Add(new PlaneData
                        {
                            Nx = planeNormalsArray[i * 3].Value,
                            Ny = planeNormalsArray[i * 3 + 1].Value,
                            Nz = planeNormalsArray[i * 3 + 2].Value
                        });
                    }
                }

                // Process each camera heading in this branch
                foreach (GH_Number headingGH in cameraHeadings)
                {
                    // The bearing is normalized before use, so the fallback output is also in [0,
                    // 360).
                    double bearing = NormalizeAngle(headingGH.Value);

                    // Project camera heading forward to find where it hits a surface
                    double pitch = 0.0; // Horizontal direction
                    // Pitch is fixed at 0, so the lookup always reads the horizon row, y = 127.
                    Point2d pixel = HeadingPitchToPixel(bearing, pitch);

                    // Get plane index at that pixel
                    int planeIndex = GetPlaneIndexAtPixel(pixel, mapArray);

                    // Convert pixel back to UV for output
                    Point3d uv = new Point3d(pixel.X / DEPTH_MAP_WIDTH, pixel.Y / DEPTH_MAP_HEIGHT, 0.0);

                    // Validate plane index
                    if (planeIndex <= 0 || planeIndex >= planes.Count)
                    {
                        // Invalid plane - use original heading
                        headingOutTree.Append(new GH_Number(bearing), path);
                        planeIndexTree.Append(new GH_Integer(0), path);
                        uvCoordsTree.Append(new GH_Point(uv), path);
                        continue;
                    }

                    // Get the plane normal
                    var plane = planes[planeIndex];

                    // Calculate aligned heading to view surface perpendicularly
                    double alignedHeading = CalculateAlignedHeading(plane.Nx, plane.Ny, plane.Nz);

                    headingOutTree.Append(new GH_Number(alignedHeading), path);
                    planeIndexTree.Append(new GH_Integer(planeIndex), path);
                    uvCoordsTree.Append(new GH_Point(uv), path);
                }
            }

            DA.SetDataTree(0, headingOutTree);
            DA.SetDataTree(1, planeIndexTree);
            DA.SetDataTree(2, uvCoordsTree);
        }

        // Normalize angle to 0-360 range
        private double NormalizeAngle(double angle)
        {
            // C# % keeps the dividend's sign: -30 stays -30 and becomes 330, while 720 gives 0.
            angle = angle % 360.0;
            if (angle < 0) angle += 360.0;
            return angle;
        }

        // Convert camera heading/pitch to pixel coordinates in depth map
        private Point2d HeadingPitchToPixel(double heading, double pitch)
        {
            // Heading: 0° = North, 90° = East, etc.
            double headingRad = heading * Math.PI / 180.0;
            // The net effect is x = heading × 512/360 − 1, e.g. 90 gives 127 and 180 gives 255.
            // Heading 0 maps to 511, and headings below about 0.7° clamp to 0.
            double azimuth = (Math.PI / 2.0) - headingRad;

            // Wrap azimuth to [0, 2π]
            azimuth = azimuth % (2 * Math.PI);
            if (azimuth < 0) azimuth += 2 * Math.PI;

            // Recompute for centered mapping
            double azimuthCentered = azimuth - (Math.PI / 2.0);
            if (azimuthCentered < 0) azimuthCentered += 2 * Math.PI;

            // Reverse X direction - map from right side to start at center
            double x = 511.0 - (azimuthCentered * DEPTH_MAP_WIDTH / (2 * Math.PI));

            // Pitch: 0° = horizontal, ±90° = up/down
            double pitchRad = pitch * Math.PI / 180.0;
            double zenith = (Math.PI / 2.0) - pitchRad;
            zenith = Math.Max(0, Math.Min(Math.PI, zenith));

            // Convert zenith to y in [0..255]
            double y = 255.0 - (zenith * 256.0) / Math.PI;

            // Clamp to valid range
            x = Math.Max(0, Math.Min(511, x));
            y = Math.Max(0, Math.Min(255, y));

            return new Point2d(x, y);
        }

        // Get plane index at a given pixel coordinate
        private int GetPlaneIndexAtPixel(Point2d pixel, int[] mapArray)
        {
            // Round to nearest pixel
            int pixelX = (int)Math.Round(pixel.X);
            int pixelY = (int)Math.Round(pixel.Y);

            // Clamp to valid range
            pixelX = Math.Max(0, Math.Min(511, pixelX));
            pixelY = Math.Max(0, Math.Min(255, pixelY));

            // Calculate linear index
            int linearIdx = pixelY * 512 + pixelX;

            // Return plane ID from map
            return mapArray[linearIdx];
        }

        // Calculate heading to align with surface
        private double CalculateAlignedHeading(double nx, double ny, double nz)
        {
            // Compute bearing from horizontal XY projection of normal
            Vector3d n = new Vector3d(nx, ny, 0.0);

            // If near vertical, there is no horizontal direction to align with
            if (n.Length < 1e-3)
            {
                return 0.0;
            }

            n.Unitize();

            // Angle of the projected normal from the +X axis
            double bearing = Math.Atan2(n.Y, n.X) * 180.0 / Math.PI;
            // The result faces against the normal: a normal along +X (east) gives 270, and one
            // along +Y (north) gives 180. The 90 − angle step converts counterclockwise-from-X
            // into clockwise-from-north.
            double targetHeading = (90.0 - bearing) + 180.0;
            targetHeading = targetHeading % 360.0;
            if (targetHeading < 0) targetHeading += 360.0;

            return targetHeading;
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.HeadingAligner;
        public override Guid ComponentGuid => new Guid("34883C77-324D-4F7B-9AA4-90B9E3B4A307");

        /// <summary>
        /// A single plane normal. Its position in the parsed list is the plane ID stored in the
        /// map.
        /// </summary>
        private struct PlaneData
        {
            public double Nx;
            public double Ny;
            public double Nz;
        }
    }
}
