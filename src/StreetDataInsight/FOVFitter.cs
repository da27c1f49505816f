/*
 * Estimates a vertical field of view for each pairing of image and camera, using an
 * equirectangular image whose alpha channel marks the object. For every loaded image,
 * SolveInstance reads from each camera-tree branch the vector at that image's list index and uses
 * only its X heading. CalculateFOV maps three headings around that value to pixel columns and uses
 * FindTopOfObject to scan each column upward from the middle row for a transparent run.
 * PixelToPitch converts the rows found to pitch, and the result is twice the largest span plus the
 * tolerance. Results go to output branch {b}, matching camera branch b, in image order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using OpenCvSharp;
using System.Drawing;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;
using Grasshopper.Kernel.Special;
using Grasshopper;
using System.Linq;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    public class FOVFitter : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the FOVFitter class.
        /// </summary>
        public FOVFitter()
          : base("Projection | FOV Fitter", "FOV Fitter", "Estimate the vertical FOV of an object from an equirectangular depthmap, based on the silhouette defined by the alpha channel.",
                "StreetDataInsight", "06 | Projection")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Paths are loaded through OpenCV, so each file must be readable by Cv2.ImRead.
            pManager.AddParameter(new Param_FilePath(), "Image", "Img", "Source image paths.", GH_ParamAccess.list);
            // Only X, the heading in degrees, is read; Y and Z do not affect the estimate.
            pManager.AddVectorParameter("Camera", "Camera", "Vector3d where X = Heading, Y = Pitch, Z = Roll.", GH_ParamAccess.tree, new Vector3d(0, 0, 0));
            // Also widens the heading samples, since the estimate checks the heading plus and
            // minus this value.
            pManager.AddNumberParameter("Tolerance", "Tol", "Angle in degrees to expand the vertical field of view.", GH_ParamAccess.item, 2.0);

            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("FOV", "FOV", "Estimated vertical FOV in degrees.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> imagePaths = new List<string>();
            GH_Structure<GH_Vector> cameraTree = new GH_Structure<GH_Vector>();
            double tolerance = 2.0;

            // Because the image input is optional, an empty input ends the solve here with no
            // output.
            if (!DA.GetDataList(0, imagePaths)) return;
            if (!DA.GetDataTree(1, out cameraTree)) return;
            if (!DA.GetData(2, ref tolerance)) return;
            if (imagePaths.Count == 0) return;

            var fovDataTree = new GH_Structure<GH_Number>();

            for (int pathIndex = 0; pathIndex < imagePaths.Count; pathIndex++)
            {
                string imagePath = imagePaths[pathIndex];
                // Unchanged keeps the alpha channel, which the silhouette search reads.
                Mat img = Cv2.ImRead(imagePath, ImreadModes.Unchanged);

                if (img.Empty())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to load image: " + imagePath);
                    continue;
                }

                int width = img.Width;
                int height = img.Height;
                // Integer division; this row is treated as the horizon, where pitch is 0 for even
                // heights.
                int centerRow = height / 2;

                for (int b = 0; b < cameraTree.Branches.Count; b++)
                {
                    var branch = cameraTree.Branches[b];
                    var path = new Grasshopper.Kernel.Data.GH_Path(b);
                    // Created even when the branch has no entry for this image, so every camera
                    // branch appears in the output.
                    fovDataTree.EnsurePath(b);

                    // Item pathIndex of each branch pairs with the image at the same index;
                    // shorter branches skip this image.
                    if (branch.Count <= pathIndex)
                        continue;

                    Vector3d cameraVec = branch[pathIndex].Value;
                    double heading = cameraVec.X;

                    double fov = CalculateFOV(img, heading, tolerance, width, height, centerRow);
                    fovDataTree.Append(new GH_Number(fov), path);
                }

                // Released only after every branch has been evaluated for this image.
                img.Dispose();
            }

            DA.SetDataTree(0, fovDataTree);
        }

        private double CalculateFOV(Mat img, double heading, double tolerance, int width, int height, int centerRow)
        {
            // Example: heading 30 with tolerance 2 samples the columns for 28, 30 and 32 degrees.
            double[] testHeadings = new[] { heading - tolerance, heading, heading + tolerance };

            List<double> values = new List<double>();

            for (int h = 0; h < testHeadings.Length; h++)
            {
                int col = HeadingToPixel(testHeadings[h], width);
                int topY = FindTopOfObject(img, col, centerRow);

                if (topY == -1)
                    continue;

                int bottomY = centerRow;

                double topPitch = PixelToPitch(topY, height);
                double bottomPitch = PixelToPitch(bottomY, height);

                // Worked example: with height 2000, top row 800 gives pitch 90 − 72 = 18 and
                // bottom row 1000 gives 0, so with tolerance 2 vFOV is 20.
                double vFOV = Math.Abs(topPitch - bottomPitch) + tolerance;
                values.Add(vFOV);
            }

            if (values.Count == 0) return 0.0;

            double max = values[0];
            foreach (double v in values)
            {
                if (v > max) max = v;
            }
            // The largest span above the horizon is doubled, so the 20 above becomes 40 degrees;
            // with no collected values the result is 0.
            return max * 2.0;
        }

        private int HeadingToPixel(double heading, int width)
        {
            while (heading > 180) heading -= 360;
            while (heading < -180) heading += 360;
            double normalized = heading / 180.0;
            // Wraps the heading to [-180, 180], then maps -180 to column 0, 0 to the centre and
            // +180 to width, which the modulo folds back to 0. Example with width 4000: heading 90
            // gives 2000 + 1000 = 3000.
            return ((int)(width / 2 + normalized * (width / 2)) + width) % width;
        }

        private double PixelToPitch(int row, int height)
        {
            // Row 0 is +90, row height/2 is 0, and the last row approaches -90.
            return 90.0 - ((double)row / height * 180.0);
        }

        private int FindTopOfObject(Mat img, int col, int startY)
        {
            // Clamp inputs
            startY = Math.Max(0, Math.Min(img.Height - 1, startY));
            // Out-of-range columns are pinned to the image edges rather than wrapped.
            col = Math.Max(0, Math.Min(img.Width - 1, col));

            int transparentCount = 0;

            for (int y = startY; y >= 0; y--)
            {
                // Images without four channels never match here, so the scan falls through to
                // returning 0.
                if (img.Channels() == 4)
                {
                    Vec4b pixel = img.At<Vec4b>(y, col);
                    if (pixel[3] == 0)  // Alpha == 0
                    {
                        transparentCount++;

                        // Three consecutive fully transparent pixels are required, so single
                        // transparent pixels inside the silhouette do not end the search.
                        if (transparentCount >= 3)
                        {
                            return y + 2; // First transparent pixel of the run
                        }
                    }
                    else
                    {
                        transparentCount = 0; // Reset if we find a non-transparent pixel
                    }
                }
            }

            return 0; // No transparent run found; object reaches the top row
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Resources.PencilPerspective;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("149A8FD8-D324-4AB9-917A-C045C7CB206C");


    }
}
