/*
 * Grasshopper component that reads encoded depth-map files and rebuilds a per-pixel distance from
 * a plane index map and a plane table. It colours those distances through a user-editable gradient
 * and writes PNG images plus numeric trees. SolveInstance hands each file to ProcessDepthMap,
 * which runs ParseDepthMapFromFile, ParseHeader, ParsePlanes, ComputeDepthMap and
 * VisualizeDepthMap in that order and appends every result under one GH_Path per file. The shared
 * gradient field sets the image colours, and its GradientChanged event triggers recomputes. The
 * context menu edits that gradient and keeps a default gradient and numbered presets in one XML
 * file under the user's application-data Grasshopper folder; several methods each reload and
 * rewrite that file on their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Newtonsoft.Json;
using OpenCvSharp;
using Color = System.Drawing.Color;
using Size = OpenCvSharp.Size;

namespace StreetDataInsight
{
    /// <summary>
    /// Represents a Grasshopper component for processing depth maps into a depth visualization and planar geometry analysis.
    /// </summary>
    public class DepthMapDecoder : GH_Component
    {
        /// <summary>
        /// Colour ramp sampled by VisualizeDepthMap for every valid pixel; the constructor fills
        /// it, ApplyGradientPreset replaces its grips, and Write/Read persist it with the document.
        /// </summary>
        public Grasshopper.GUI.Gradient.GH_Gradient gradient;
        /// <summary>
        /// Set at the start of each SolveInstance and subtracted at the end to build the Time
        /// output text.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Bitmap of the most recent preview; VisualizeDepthMap disposes the old one before
        /// assigning a new one, so anything holding an earlier reference must not keep drawing it.
        /// </summary>
        public Bitmap previewImage = null;
        internal const int COMPONENT_WIDTH = 180;
        internal const int COMPONENT_MARGIN = 3;
        internal const int COMPONENT_SPACING = 3;

        // Add a field to track current preset
        private string currentPresetName = "Viridis";

        public DepthMapDecoder()
          : base("PointCloud | DepthMap Decoder", "DepthMap Decoder", "Processes depth maps into an equirectangular gradient image representing depth and planar geometry.","StreetDataInsight", "08 | PointCloud")
        {
            // Initialize gradient first

            gradient = new Grasshopper.GUI.Gradient.GH_Gradient();
            // LoadDefaultGradient runs before the GradientChanged subscription below, so the grips
            // it adds cannot reach OnGradientChanged or trigger an ExpireSolution during
            // construction.
            LoadDefaultGradient();
            gradient.GradientChanged += OnGradientChanged;

        }

        private void OnGradientChanged(object sender, EventArgs e)
        {
            // Recompute only when the attributes are CustomGradientAttributes and report no drag
            // in progress; while dragging, or with any other attributes type, the change is not
            // followed by ExpireSolution here.
            if (m_attributes is CustomGradientAttributes customAttrs && !customAttrs.IsDragging)
            {
                ExpireSolution(true);
            }
        }

        private void LoadDefaultGradient()
        {
            // The saved default is used only if it parsed and has at least two grips; a null
            // result (missing file, missing default item or parse failure) or a single-grip preset
            // falls back to the five Viridis grips below.
            var defaultGradient = LoadUserDefaultGradient();

            if (defaultGradient != null && defaultGradient.Grips.Count >= 2)
            {
                foreach (var grip in defaultGradient.Grips)
                {
                    // Both side colours are copied for each grip, so hard cuts stored as differing
                    // left and right colours survive the load.
                    var newGrip = gradient.AddGrip(grip.Factor);
                    newGrip.ColourLeft = grip.ColorLeft;
                    newGrip.ColourRight = grip.ColorRight;
                }
            }
            else
            {
                // Fallback to Viridis
                gradient.AddGrip(0.0, Color.FromArgb(68, 1, 84));
                gradient.AddGrip(0.25, Color.FromArgb(59, 82, 139));
                gradient.AddGrip(0.50, Color.FromArgb(33, 145, 140));
                gradient.AddGrip(0.75, Color.FromArgb(94, 201, 98));
                gradient.AddGrip(1.0, Color.FromArgb(253, 231, 37));
            }
        }
        // Add custom gradient attributes
        public override void CreateAttributes()
        {
            // OnGradientChanged tests for this attributes type to read its drag state.
            m_attributes = new CustomGradientAttributes(this);
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Depth Map", "DMap", "Depth Map Files.", GH_ParamAccess.list);
            // Accept optional Integer input for preview depth map index
            pManager.AddIntegerParameter("Index", "Index", "Index of the dept hmap to preview.", GH_ParamAccess.item, 0);
            pManager.AddParameter(new Param_FilePath(), "Directory", "Dir", "Folder path to save image (optional).", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "A boolean parameter to process all depth maps and generate images.", GH_ParamAccess.item,false);

            // Mark 'Depth Map' and 'Directory' as optional
            pManager[0].Optional = true;
            // With Depth Map optional, an empty input reaches SolveInstance, which then returns
            // without output instead of the component reporting a missing input.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Each tree output gets one branch per processed file: the file's list index when Run
            // is true, or branch 0 for a preview-only solve.
            pManager.AddParameter(new Param_FilePath(), "Image", "Img", "Path to generated depth map images.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Depth", "Depth", "Depth values from depth maps.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Map", "Map", "Plane assignment for every pixel.", GH_ParamAccess.tree);
            // Planes carries three numbers per plane (normal x, y, z in that order), so plane k's
            // normal sits at items 3k to 3k+2 and pairs with item k of Distance.
            pManager.AddNumberParameter("Planes", "Pln", "Plane normals extracted from depth maps.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Distance", "Dist", "Plane distances from origin.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Time", "Time", "Time taken to process all depth maps.", GH_ParamAccess.item);
        }

        public override bool Write(GH_IWriter writer)
        {
            // The preset name is a plain item and the gradient its own chunk; Read looks both up
            // by these same keys, so renaming either one stops saved files from restoring them.
            writer.SetString("PresetName", currentPresetName);
            var chunk = writer.CreateChunk("Gradient");
            gradient.Write(chunk);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Each part is read only if present, so files without it keep the values set by the
            // constructor.
            if (reader.ItemExists("PresetName"))
            {
                currentPresetName = reader.GetString("PresetName");
            }

            if (reader.ChunkExists("Gradient"))
            {
                var chunk = reader.FindChunk("Gradient");
                gradient.Read(chunk);
            }
            return base.Read(reader);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            startTime = DateTime.Now;

            // Retrieve inputs
            List<string> depthMapPaths = new List<string>();
            int previewIndex = 0;
            string savePath = string.Empty;
            bool run = false;

            // No paths, or a failed read, ends the solve with every output left empty and no
            // message.
            if (!DA.GetDataList(0, depthMapPaths) || depthMapPaths.Count == 0)
            {
                return;
            }

            // Try to get preview index (optional)
            DA.GetData(1, ref previewIndex);
            // Directory and Run are read without checking the result; when no directory is
            // supplied savePath stays empty, which later sends images to the temp folder.
            DA.GetData(2, ref savePath);
            DA.GetData(3, ref run);

            // Validate preview index
            if (previewIndex < 0 || previewIndex >= depthMapPaths.Count)
            {
                // An out-of-range index is reset to 0 instead of failing, e.g. index 5 with three
                // files previews file 0.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Preview index {previewIndex} is out of range. Using index 0.");
                previewIndex = 0;
            }

            // Any exception from decoding, parsing, computing or saving lands in the catch below,
            // which reports it and sets no tree output, even for files finished earlier in the
            // loop.
            try
            {
                // Initialize output trees
                var imagePathTree = new GH_Structure<GH_String>();
                var depthTree = new GH_Structure<GH_Number>();
                var mappedTree = new GH_Structure<GH_Integer>();
                var planesTree = new GH_Structure<GH_Number>();
                var distancesTree = new GH_Structure<GH_Number>();

                // Process the preview only unless run is true, then process all maps
                if (run)
                {
                    // Each file's branch comes from its list position, so a skipped missing file
                    // leaves a gap in branch numbers rather than shifting later files down.
                    for (int i = 0; i < depthMapPaths.Count; i++)
                    {
                        string filePath = depthMapPaths[i];

                        if (!File.Exists(filePath))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"File {i} does not exist: {filePath}");
                            continue;
                        }

                        // Only the file whose index equals previewIndex replaces previewImage; if
                        // that file is missing, the previous preview stays.
                        GH_Path path = new GH_Path(i);

                        // Use the ProcessDepthMap function to handle all computation and output preparation
                        ProcessDepthMap(
                            filePath, savePath, path,
                            imagePathTree, depthTree, mappedTree, planesTree, distancesTree,
                            update_preview:i==previewIndex
                        );
                    }

                    // Calculate elapsed time for all files
                    var duration = DateTime.Now - startTime;
                    // Milliseconds divided by 1000 with format 0.## prints seconds to at most two
                    // decimals, e.g. 1534 ms gives 1.53.
                    DA.SetData(5, $"Total elapsed time: {duration.TotalMilliseconds / 1000.0:0.##} seconds");
                }
                else
                {
                    // Only process and return preview for the selected index
                    string filePath = depthMapPaths[previewIndex];

                    // A missing preview file returns before any SetData call, so all outputs, Time
                    // included, stay empty.
                    if (!File.Exists(filePath))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Preview file does not exist: {filePath}");
                        return;
                    }

                    GH_Path path = new GH_Path(0); // Use 0 as path since no structure is needed for preview

                    ProcessDepthMap(
                        filePath, savePath, path,
                        imagePathTree, depthTree, mappedTree, planesTree, distancesTree,
                        true
                    );

                    // Calculate elapsed time for the preview
                    var duration = DateTime.Now - startTime;
                    DA.SetData(5, $"Preview time: {duration.TotalMilliseconds / 1000.0:0.##} seconds");
                }

                // Set outputs
                DA.SetDataTree(0, imagePathTree);
                DA.SetDataTree(1, depthTree);
                DA.SetDataTree(2, mappedTree);
                DA.SetDataTree(3, planesTree);
                DA.SetDataTree(4, distancesTree);

            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error processing depth maps: {ex.Message}");
            }
        }

        private void ProcessDepthMap(
                    string filePath, string savePath,GH_Path path,
                    GH_Structure<GH_String> imagePathTree,
                    GH_Structure<GH_Number> depthTree, GH_Structure<GH_Integer> mappedTree,
                    GH_Structure<GH_Number> planesTree, GH_Structure<GH_Number> distancesTree,
                    bool update_preview)
        {
            // Each step needs the one before it: the decoded bytes feed the header, the header's
            // width, height and offset locate the index map and plane table, and both feed the
            // depth computation.
            byte[] decompressed = ParseDepthMapFromFile(filePath);
            Header header = ParseHeader(decompressed);
            PlanesData planesData = ParsePlanes(header, decompressed);
            var planes = planesData.Planes;
            var indices = planesData.Indices;

            var depthMapResults = ComputeDepthMap(header, indices, planes);

            // Save image and store path in the DataTree
            string imagePath = VisualizeDepthMap(depthMapResults, savePath,update_preview);
            imagePathTree.Append(new GH_String(imagePath), path);

            // NaN marks pixels without a usable plane; they are dropped here, so the Depth branch
            // is shorter than width*height whenever any pixel is unassigned and its items then no
            // longer line up with Map by position.
            foreach (var depth in depthMapResults.DepthMap.Where(d => !double.IsNaN(d)))
            {
                depthTree.Append(new GH_Number(depth), path);
            }

            // Map keeps every pixel, including index 0, so its branch always holds width*height
            // integers in row-major order.
            foreach (var map in indices.Select(b => (int)b))
            {
                mappedTree.Append(new GH_Integer(map), path);
            }


            // Use Planes and Distances
            foreach (var plane in planes)
            {
                // Every plane read from the table is written, including plane 0, which
                // ComputeDepthMap never uses for depth.
                planesTree.Append(new GH_Number(plane.N[0]), path);
                planesTree.Append(new GH_Number(plane.N[1]), path);
                planesTree.Append(new GH_Number(plane.N[2]), path);
                distancesTree.Append(new GH_Number(plane.D), path);
            }
        }

        #region Parse depth map
        // **01 Parsing Functions**
        private byte[] ParseDepthMapFromFile(string filePath)
        {
            // The file is read as UTF-8 text and trimmed, since its content is Base64 in URL-safe
            // form, possibly without padding.
            byte[] rawData = File.ReadAllBytes(filePath);
            string base64String = Encoding.UTF8.GetString(rawData).Trim();
            // Padding adds (4 - length % 4) % 4 equals signs, e.g. 10 characters get 2 and 12
            // characters get none, because Convert.FromBase64String requires a multiple of four.
            base64String += new string('=', (4 - base64String.Length % 4) % 4);
            // The URL-safe alphabet uses '-' and '_' where standard Base64 has '+' and '/', so
            // they are swapped back before decoding.
            base64String = base64String.Replace("-", "+").Replace("_", "/");
            // Invalid Base64 makes this call throw; it is not caught here and ends up in
            // SolveInstance's catch.
            byte[] compressedData = Convert.FromBase64String(base64String);

            // Try to decompress with DeflateStream
            try
            {
                // DeflateStream expects raw deflate data; if it throws, the catch returns the
                // Base64-decoded bytes unchanged and later parsing treats them as already
                // uncompressed.
                using (var compressedStream = new MemoryStream(compressedData))
                using (var decompressedStream = new MemoryStream())
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    deflateStream.CopyTo(decompressedStream);
                    return decompressedStream.ToArray();
                }
            }
            catch
            {
                // Fallback to raw Base64-decoded data if decompression fails
                return compressedData;
            }
        }

        private Header ParseHeader(byte[] depthMap)
        {
            // Header fields sit at fixed offsets and are read little-endian: byte 0 header size,
            // bytes 1-2 plane count, 3-4 width, 5-6 height, and byte 7 the offset where the index
            // map starts. A buffer shorter than 8 bytes throws IndexOutOfRangeException.
            return new Header
            {
                HeaderSize = depthMap[0],
                NumberOfPlanes = GetUInt16(depthMap, 1),
                Width = GetUInt16(depthMap, 3),
                Height = GetUInt16(depthMap, 5),
                Offset = depthMap[7]
            };
        }

        private PlanesData ParsePlanes(Header header, byte[] depthMap)
        {
            int width = header.Width;
            int height = header.Height;
            int offset = header.Offset;

            // The index map is one byte per pixel, width*height bytes in row-major order starting
            // at Offset, e.g. a 512x256 map takes 131072 bytes; Array.Copy throws if the buffer is
            // shorter.
            byte[] indices = new byte[width * height];
            Array.Copy(depthMap, offset, indices, 0, width * height);

            List<DepthPlane> planes = new List<DepthPlane>();
            // The plane table follows right after the index map; each plane takes 16 bytes (three
            // float normal components, then the distance D), so plane i starts at planeStart +
            // 16*i.
            int planeStart = offset + width * height;
            for (int i = 0; i < header.NumberOfPlanes; i++)
            {
                int planeOffset = planeStart + i * 16;
                float[] normal = new float[3];
                normal[0] = GetFloat32(depthMap, planeOffset);
                normal[1] = GetFloat32(depthMap, planeOffset + 4);
                normal[2] = GetFloat32(depthMap, planeOffset + 8);
                float distance = GetFloat32(depthMap, planeOffset + 12);

                planes.Add(new DepthPlane { N = normal, D = distance });
            }

            return new PlanesData { Planes = planes, Indices = indices };
        }


        // **02 Computation Functions**
        private DepthMapResult ComputeDepthMap(Header header, byte[] indices, List<DepthPlane> planes)
        {
            // Depth for each pixel comes from intersecting that pixel's view ray with its assigned
            // plane; the sines and cosines are tabulated once per row and once per column so the
            // pixel loop only multiplies.
            int width = header.Width;
            int height = header.Height;
            double[] result = new double[width * height];

            // Preallocate Cartesian coordinates for sine/cosine values
            double[] sinTheta = new double[height];
            double[] cosTheta = new double[height];
            for (int i = 0; i < height; i++)
            {
                // Row i maps to polar angle theta = (height - i - 0.5) / height * π, sampling
                // pixel centres: with height 4, row 0 gives 0.875π and row 3 gives 0.125π.
                double theta = ((height - i - 0.5) / height) * Math.PI;
                sinTheta[i] = Math.Sin(theta);
                cosTheta[i] = Math.Cos(theta);
            }

            double[] sinPhi = new double[width];
            double[] cosPhi = new double[width];

            for (int j = 0; j < width; j++)
            {
                // Column j maps to azimuth phi = (width - j - 0.5) / width * 2π + π/2, so the
                // angle falls as j grows: with width 4, column 0 gives 2.25π and column 3 gives
                // 0.75π.
                double phi = ((width - j - 0.5) / width) * 2 * Math.PI + Math.PI / 2;
                sinPhi[j] = Math.Sin(phi);
                cosPhi[j] = Math.Cos(phi);
            }

            // Compute depth using the plane equation
            for (int i = 0; i < height; i++)
            {
                
                for (int j = 0; j < width; j++)
                {
                    // A byte index equal to or above planes.Count, e.g. 7 with 5 planes, is
                    // treated like 0 and gives NaN instead of throwing.
                    int mapIndex = indices[i * width + j];
                    if (mapIndex > 0 && mapIndex < planes.Count) // Valid planes start from 1
                    {
                        DepthPlane plane = planes[mapIndex];

                        // Compute ray direction
                        double[] rayDir = new double[] { sinTheta[i] * cosPhi[j], sinTheta[i] * sinPhi[j], cosTheta[i] };

                        // Compute dot product between ray and plane normal
                        double dotN = rayDir[0] * plane.N[0] + rayDir[1] * plane.N[1] + rayDir[2] * plane.N[2];

                        // Solve for distance
                        double distance = Math.Abs(plane.D / dotN);

                        // The ray has unit length, so the distance t along it solves t·(ray·N) =
                        // D, and Abs keeps it non-negative; if dotN is 0 the double division gives
                        // infinity, or NaN when D is also 0.
                        result[i * width + j] = distance;
                    }
                    else
                    {
                        // Mark distance as Null for invalid mapIndex
                        result[i * width + j] = double.NaN; // Use NaN for missing planes
                    }
                }
            }

            // Depths stay in row-major order matching the index map, with NaN wherever no plane
            // applies.
            return new DepthMapResult
            {
                Width = width,
                Height = height,
                DepthMap = result
            };
        }

        // Visualization
        private unsafe string VisualizeDepthMap(DepthMapResult depthMap, string savePath,bool update_preview)
        {
            // Colours each depth divided by the largest non-NaN depth through the gradient into a
            // BGRA Mat, optionally turns it into the preview bitmap, saves it as a PNG and returns
            // the saved path.
            int width = depthMap.Width;
            int height = depthMap.Height;

            var depthMapData = depthMap.DepthMap;

            // Create a Mat for the filled image (4 channels: BGRA)
            Mat filledImageMat = new Mat(height, width, MatType.CV_8UC4);

            // Maximum depth used to normalize depth values [0.0-1.0]
            double maxDepth = depthMapData.Where(d => !double.IsNaN(d)).DefaultIfEmpty(0).Max();

            // Map normalized depth values to colors using the gradient
            unsafe
            {
                // DefaultIfEmpty(0) keeps Max from throwing when every pixel is NaN; in that case
                // no pixel reaches the division, so the 0 is never used as a divisor. Writing
                // through the raw pointer relies on the newly allocated Mat being one continuous
                // block with rows of width*4 bytes.
                byte* filledPtr = (byte*)filledImageMat.DataPointer;
                for (int i = 0; i < height; i++)
                {
                    for (int j = 0; j < width; j++)
                    {
                        double normalizedDepth = depthMapData[i * width + j];
                        // Calculate the pixel index in the flattened array (4 channels per pixel: BGRA)
                        int pixelIndex = (i * width + j) * 4;

                        if (double.IsNaN(normalizedDepth))
                        {
                            // Set transparent for invalid depth (BGRA: 0, 0, 0, 0)
                            filledPtr[pixelIndex + 0] = 0; // B
                            filledPtr[pixelIndex + 1] = 0; // G
                            filledPtr[pixelIndex + 2] = 0; // R
                            filledPtr[pixelIndex + 3] = 0; // A
                        }
                        else
                        {
                            // Get color from the gradient
                            double normalizedDistance = normalizedDepth / maxDepth;
                            // The depth in normalizedDepth is scaled here, e.g. depth 12.5 with
                            // maximum 50 gives 0.25, and ColourAt returns the gradient colour at
                            // that position; NaN pixels never get here and stay fully transparent.
                            Color color = gradient.ColourAt((float)normalizedDistance);

                            // Assign BGRA in the correct order
                            filledPtr[pixelIndex + 0] = color.B; // B
                            filledPtr[pixelIndex + 1] = color.G; // G
                            filledPtr[pixelIndex + 2] = color.R; // R
                            filledPtr[pixelIndex + 3] = color.A; // A
                        }
                    }
                }
            }

            // Only the selected file replaces previewImage; the old bitmap is disposed first so
            // repeated solves release its unmanaged memory.
            if (update_preview)
            {
                previewImage?.Dispose();
                previewImage = MatToBitmap(filledImageMat); // Convert to Bitmap for later retrieval
            }


            // Save the image to the specified path or generate a unique file in the TEMP directory
            string fileName;
            // A missing or nonexistent directory sends output to the temp folder instead, and a
            // new GUID gives each call its own file name, so every solve writes a new image
            // instead of reusing a name.
            if (string.IsNullOrEmpty(savePath) || !Directory.Exists(savePath))
            {
                fileName = Path.Combine(Path.GetTempPath(), $"depthmap_{Guid.NewGuid():N}.png");
            }
            else
            {
                fileName = Path.Combine(savePath, $"depthmap_{Guid.NewGuid():N}.png");
            }
            // The .png extension selects the PNG encoder, which keeps the fourth channel, so
            // pixels without a plane remain transparent in the file.
            filledImageMat.SaveImage(fileName);

            // Free resources
            filledImageMat.Dispose();

            return fileName;
        }

        private unsafe Bitmap MatToBitmap(Mat mat)
        {
            // Create a Bitmap with the same dimensions as the Mat
            int width = mat.Width;
            int height = mat.Height;
            // Format32bppArgb keeps its bytes in memory as B, G, R, A, the same order as the
            // CV_8UC4 Mat filled by VisualizeDepthMap, so bytes copy across without reordering.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb); // Adjust as needed

            // Lock Bitmap bits for efficient pixel manipulation
            BitmapData bmpData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                bitmap.PixelFormat);

            try
            {
                byte* matPtr = (byte*)mat.DataPointer; // Mat pixel data
                byte* bmpPtr = (byte*)bmpData.Scan0;  // Bitmap pixel data
                // Rows are copied one at a time because the Bitmap's stride may include padding,
                // while the Mat side is addressed as tightly packed rows of width*4 bytes.
                int stride = bmpData.Stride;          // Number of bytes per row in the Bitmap

                int bytesPerPixel = 4; // Assuming Mat is in BGRA (adjust if necessary)
                for (int y = 0; y < height; y++)
                {
                    byte* matRow = matPtr + (y * width * bytesPerPixel); // Start of row in Mat
                    byte* bmpRow = bmpPtr + (y * stride);               // Start of row in Bitmap

                    for (int x = 0; x < width * bytesPerPixel; x++)
                    {
                        bmpRow[x] = matRow[x]; // Copy pixel data
                    }
                }
            }
            finally
            {
                // Unlocking in finally leaves the bitmap usable even if the copy throws.
                bitmap.UnlockBits(bmpData);
            }

            return bitmap;
        }

        #endregion

        #region helpers
        // **03 Helper Functions**

        private ushort GetUInt16(byte[] arr, int ind)
        {
            // Little-endian 16-bit read with arr[ind] as the low byte, e.g. bytes 0x00, 0x02 give
            // 512.
            return (ushort)((arr[ind + 1] << 8) | arr[ind]);
        }

        private float GetFloat32(byte[] arr, int ind)
        {
            // Bytes are gathered in reverse and then reversed again on little-endian machines, so
            // on either byte order the four bytes from ind are read as a little-endian float.
            byte[] bytes = new byte[] { arr[ind + 3], arr[ind + 2], arr[ind + 1], arr[ind] };
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToSingle(bytes, 0);
        }

        // Helper method to generate gradient XML
        private string GenerateGradientXml()
        {
            // Builds the gradient as text in Grasshopper's archive XML layout: a Fragment with
            // GripCount, Linear and Locked items and one Grip chunk per grip. ParseGradientXml
            // reads back only the two Colour items and Factor from each chunk; GripCount, Linear
            // and Locked are written but not read there.
            var xml = new StringBuilder();
            xml.AppendLine("<Fragment name=\"gradient\">");
            xml.AppendLine("  <items count=\"3\">");
            xml.AppendFormat("    <item name=\"GripCount\" type_name=\"gh_int32\" type_code=\"3\">{0}</item>", gradient.GripCount);
            xml.AppendLine();
            // Booleans are lowercased to the true/false form used in the archive XML.
            xml.AppendFormat("    <item name=\"Linear\" type_name=\"gh_bool\" type_code=\"1\">{0}</item>", gradient.Linear.ToString().ToLower());
            xml.AppendLine();
            xml.AppendFormat("    <item name=\"Locked\" type_name=\"gh_bool\" type_code=\"1\">{0}</item>", gradient.Locked.ToString().ToLower());
            xml.AppendLine();
            xml.AppendLine("  </items>");

            // Add Grips as chunks
            xml.AppendFormat("  <chunks count=\"{0}\">", gradient.GripCount);
            xml.AppendLine();

            for (int i = 0; i < gradient.GripCount; i++)
            {
                var leftColor = gradient.get_Grip(i).ColourLeft;
                var rightColor = gradient.get_Grip(i).ColourRight;
                var factor = gradient.get_Grip(i).Parameter;

                xml.AppendLine($"    <chunk name=\"Grip\" index=\"{i}\">");
                xml.AppendLine("      <items count=\"4\">");

                // Left Color
                xml.AppendLine("        <item name=\"Colour\" index=\"0\" type_name=\"gh_drawing_color\" type_code=\"36\">");
                // Colours are written as A;R;G;B, the order ParseGradientXml passes back to
                // Color.FromArgb, e.g. opaque red is 255;255;0;0.
                xml.AppendFormat("          <ARGB>{0};{1};{2};{3}</ARGB>", leftColor.A, leftColor.R, leftColor.G, leftColor.B);
                xml.AppendLine();
                xml.AppendLine("        </item>");

                // Right Color
                xml.AppendLine("        <item name=\"Colour\" index=\"1\" type_name=\"gh_drawing_color\" type_code=\"36\">");
                xml.AppendFormat("          <ARGB>{0};{1};{2};{3}</ARGB>", rightColor.A, rightColor.R, rightColor.G, rightColor.B);
                xml.AppendLine();
                xml.AppendLine("        </item>");

                // Factor and ID
                xml.AppendFormat("        <item name=\"Factor\" type_name=\"gh_double\" type_code=\"6\">{0}</item>", factor.ToString(CultureInfo.InvariantCulture));
                xml.AppendLine();
                // A new Guid is written for every grip on every call, so saving the same gradient
                // twice produces different text.
                xml.AppendFormat("        <item name=\"Id\" type_name=\"gh_guid\" type_code=\"9\">{0}</item>", Guid.NewGuid().ToString());
                xml.AppendLine();

                xml.AppendLine("      </items>");
                xml.AppendLine("    </chunk>");
            }

            xml.AppendLine("  </chunks>");
            xml.AppendLine("</Fragment>");

            return xml.ToString();
        }

        private XmlDocument GetOrCreateGradientsDocument(string filePath, out XmlNode fragmentItemsNode)
        {
            // Loads the shared gradients file or, when none exists, builds in memory the
            // ArchivableDictionary, items, Settings item, Fragment and items skeleton; nothing is
            // written to disk here, the callers save.
            XmlDocument doc = new XmlDocument();
            if (File.Exists(filePath))
            {
                doc.Load(filePath);
            }
            else
            {
                // Create new document with basic structure
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.AppendChild(xmldecl);

                XmlElement archDict = doc.CreateElement("ArchivableDictionary");
                archDict.SetAttribute("name", "Grasshopper");
                doc.AppendChild(archDict);

                XmlElement items = doc.CreateElement("items");
                archDict.AppendChild(items);

                XmlElement item = doc.CreateElement("item");
                item.SetAttribute("name", "Settings");
                item.SetAttribute("type_name", "GH_ArchivableDictionary");
                items.AppendChild(item);

                XmlElement fragment = doc.CreateElement("Fragment");
                fragment.SetAttribute("name", "Settings");
                item.AppendChild(fragment);

                XmlElement fragItems = doc.CreateElement("items");
                fragment.AppendChild(fragItems);
            }

            // Find the Fragment items node
            fragmentItemsNode = doc.SelectSingleNode("//Fragment[@name='Settings']/items");

            // fragmentItemsNode is found by query for a loaded file too, so it is null when that
            // file has no Settings fragment with an items child; SaveUserDefaultGradient and
            // AddCurrentGradientToPresets check for this.
            return doc;
        }

        //Right-Click menu
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // Add separator before custom menu items
            menu.Items.Add(new ToolStripSeparator());

            // Locked toggle
            ToolStripMenuItem lockedItem = new ToolStripMenuItem("Locked");
            // The items are built anew on each call, so the checked states and the preset list
            // reflect the gradient and the file at the moment the menu is built.
            lockedItem.Checked = gradient.Locked;
            lockedItem.Padding = new Padding(4, 0, 4, 0);
            lockedItem.TextAlign = ContentAlignment.MiddleLeft;
            lockedItem.Click += (s, e) =>
            {
                // Toggling Locked only redraws the canvas; it records no undo step and does not
                // expire the solution.
                gradient.Locked = !gradient.Locked;
                Instances.RedrawCanvas();
            };
            menu.Items.Add(lockedItem);

            // Linear toggle
            ToolStripMenuItem linearItem = new ToolStripMenuItem("Linear Interpolation");
            linearItem.Image = Properties.Resources.Graph_Linear_16x16;
            linearItem.ImageScaling = ToolStripItemImageScaling.None;
            linearItem.Checked = gradient.Linear;
            linearItem.Padding = new Padding(4, 0, 4, 0);
            linearItem.TextAlign = ContentAlignment.MiddleLeft;
            linearItem.Click += (s, e) =>
            {
                // The undo record is taken before the flip so that undoing restores the earlier
                // interpolation mode.
                RecordUndoEvent("Gradient Mode");
                gradient.Linear = !gradient.Linear;
            };
            menu.Items.Add(linearItem);

            // Set as Default
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem setAsDefaultItem = new ToolStripMenuItem("Set As Default");
            setAsDefaultItem.Padding = new Padding(4, 0, 4, 0);
            setAsDefaultItem.TextAlign = ContentAlignment.MiddleLeft;
            setAsDefaultItem.Click += (s, e) => SaveUserDefaultGradient();
            menu.Items.Add(setAsDefaultItem);

            // Add Edit Gradient menu item
            ToolStripMenuItem editGradientItem = new ToolStripMenuItem("Edit Gradient...");
            editGradientItem.Padding = new Padding(4, 0, 4, 0);
            editGradientItem.TextAlign = ContentAlignment.MiddleLeft;
            editGradientItem.Click += (s, e) =>
            {
                RecordUndoEvent("Edit Gradient");
                gradient.DisplayGradientEditor();
                // The name becomes Custom once the editor returns, whether or not anything in it
                // was changed.
                currentPresetName = "Custom"; // Mark as custom after manual edit

                // The gradient editor does not trigger a recompute, so expire the solution afterwards
                if (Application.OpenForms.Count > 0)
                {
                    // BeginInvoke queues the recompute on the first open form's UI thread, to run
                    // after this click handler returns; with no open form no recompute is queued.
                    Application.OpenForms[0].BeginInvoke(new Action(() =>
                    {
                        this.ExpireSolution(true);
                    }));
                }
            };
            menu.Items.Add(editGradientItem);

            // Presets dropdown
            ToolStripMenuItem presetsMenu = new ToolStripMenuItem("Presets");
            presetsMenu.Padding = new Padding(4, 0, 4, 0);
            presetsMenu.TextAlign = ContentAlignment.MiddleLeft;

            // Create the custom dropdown with no margins
            presetsMenu.DropDown = new NoImageMarginDropDown();

            // Default gradient options
            var viridisPreset = new GradientPreset
            {
                Grips = new List<GradientGrip>
                {
                    new GradientGrip { Factor = 0.0, ColorLeft = Color.FromArgb(68, 1, 84), ColorRight = Color.FromArgb(68, 1, 84) },
                    new GradientGrip { Factor = 0.25, ColorLeft = Color.FromArgb(59, 82, 139), ColorRight = Color.FromArgb(59, 82, 139) },
                    new GradientGrip { Factor = 0.5, ColorLeft = Color.FromArgb(33, 145, 140), ColorRight = Color.FromArgb(33, 145, 140) },
                    new GradientGrip { Factor = 0.75, ColorLeft = Color.FromArgb(94, 201, 98), ColorRight = Color.FromArgb(94, 201, 98) },
                    new GradientGrip { Factor = 1.0, ColorLeft = Color.FromArgb(253, 231, 37), ColorRight = Color.FromArgb(253, 231, 37) }
                }
            };
            // The built-in presets are created as fixed, which hides the delete icon and keeps
            // DeleteRequested false, so clicking them always applies the gradient.
            presetsMenu.DropDownItems.Add(CreatePresetMenuItem(viridisPreset, true));

            var redWhitePreset = new GradientPreset
            {
                Grips = new List<GradientGrip>
                {
                    new GradientGrip { Factor = 0.0, ColorLeft = Color.Black, ColorRight = Color.Black },
                    new GradientGrip { Factor = 0.25, ColorLeft = Color.Red, ColorRight = Color.Red },
                    new GradientGrip { Factor = 0.5, ColorLeft = Color.Yellow, ColorRight = Color.Yellow },
                    new GradientGrip { Factor = 1.0, ColorLeft = Color.White, ColorRight = Color.White }
                }
            };
            presetsMenu.DropDownItems.Add(CreatePresetMenuItem(redWhitePreset, true));

            // Add separator
            presetsMenu.DropDownItems.Add(new ToolStripSeparator());

            // Load saved gradients
            LoadUserGradients(presetsMenu);

            // Add current gradient option
            presetsMenu.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem addCurrentItem = new ToolStripMenuItem("Add Current Gradient");
            addCurrentItem.Padding = new Padding(4, 0, 4, 0);
            addCurrentItem.TextAlign = ContentAlignment.MiddleLeft;
            // The new preset is only written to the file; it shows in this list the next time the
            // menu is built.
            addCurrentItem.Click += (s, e) => AddCurrentGradientToPresets();
            presetsMenu.DropDownItems.Add(addCurrentItem);

            // Add this handler to set exact size of Presets dropdown when it opens
            presetsMenu.DropDownOpening += (s, e) =>
            {
                // With AutoSize turned off below, the height is summed by hand: 6 px per
                // separator, 22 per item, plus 4. E.g. two built-ins, a separator, three saved
                // presets, a separator and Add Current give 44 + 6 + 66 + 6 + 22 + 4 = 148.
                int totalHeight = 0;

                // Calculate total height based on number of items
                foreach (ToolStripItem item in presetsMenu.DropDownItems)
                {
                    if (item is ToolStripSeparator)
                    {
                        totalHeight += 6; // Fixed height for separators
                    }
                    else if (item is GradientPreviewMenuItem)
                    {
                        // This branch comes before the general ToolStripMenuItem case because
                        // GradientPreviewMenuItem derives from it; both add 22 px, so the order
                        // matters only if those heights ever differ.
                        totalHeight += 22; // Gradient preview items
                    }
                    else if (item is ToolStripMenuItem)
                    {
                        totalHeight += 22; // Regular menu items
                    }
                }

                // Add minimal padding at the top and bottom
                totalHeight += 4;

                // Set the dropdown size to exactly match the content
                presetsMenu.DropDown.AutoSize = false;
                // 160 matches MENU_WIDTH in GradientPreviewMenuItem, so the preview items fill the
                // dropdown's width.
                presetsMenu.DropDown.Width = 160;
                presetsMenu.DropDown.Height = totalHeight;

                // Zero out all padding and margins
                presetsMenu.DropDown.Padding = new Padding(0);
                presetsMenu.DropDown.Margin = new Padding(0);
            };

            menu.Items.Add(presetsMenu);

            base.AppendAdditionalMenuItems(menu);
        }
        private class GradientPreset
        {
            /// <summary>
            /// Name is assigned only when LoadUserGradients reads a preset from the file;
            /// ApplyGradientPreset copies it into currentPresetName.
            /// </summary>
            public string Name { get; set; }
            public List<GradientGrip> Grips { get; set; }
        }

        private class GradientGrip
        {
            /// <summary>
            /// Grip position along the ramp, which the built-in presets give from 0 to 1; ColorLeft
            /// and ColorRight are the colours just before and after it and differ where the ramp
            /// has a hard cut.
            /// </summary>
            public double Factor { get; set; }
            public Color ColorLeft { get; set; }
            public Color ColorRight { get; set; }
        }
        private GradientPreviewMenuItem CreatePresetMenuItem(GradientPreset preset, bool isFixed = false)
        {
            // Create a custom menu item that draws a gradient preview
            var menuItem = new GradientPreviewMenuItem(preset, isFixed);

            menuItem.Click += (s, e) =>
            {
                // Fixed items never set DeleteRequested, so for them this always applies the
                // preset; for removable items, a click while hovering the delete icon skips
                // applying.
                if (!menuItem.DeleteRequested)
                {
                    ApplyGradientPreset(preset);
                }
            };

            return menuItem;
        }
        private class GradientPreviewMenuItem : ToolStripMenuItem
        {
            private GradientPreset preset;
            private bool deleteRequested = false;
            /// <summary>
            /// True while the pointer is over DeleteRegion; click handlers read it to choose
            /// deleting over applying.
            /// </summary>
            public bool DeleteRequested => deleteRequested;
            private readonly bool isFixed;

            // Fixed dimensions
            private const int MENU_WIDTH = 160;
            private const int MENU_HEIGHT = 22;

            // Calculate the delete button region
            private System.Drawing.Rectangle DeleteRegion
            {
                // With the fixed 160x22 size this is the 20x20 square at X 140, Y 1: flush with
                // the right edge and vertically centred.
                get
                {
                    // Define a fixed rectangle at the right edge, vertically centered
                    var rect = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
                    rect.X = rect.Right - 20; // 20px from right
                    rect.Y = rect.Y + (rect.Height / 2) -10;
                    rect.Width = 20;
                    rect.Height = 20;
                    return rect;
                }
            }

            public GradientPreviewMenuItem(GradientPreset preset, bool isFixed = false)
            {
                this.preset = preset;
                this.isFixed = isFixed;
                // AutoSize is turned off so the fixed 160x22 size holds, which the Presets
                // dropdown height calculation counts as 22 px per item.
                this.AutoSize = false;
                this.Width = MENU_WIDTH;
                this.Height = MENU_HEIGHT;
                this.Padding = new Padding(0);
                this.Margin = new Padding(0);

                // Reset delete state when mouse leaves menu
                this.MouseLeave += (s, e) => { if (!isFixed) SetDelete(false); };

                // Track mouse position for delete button highlighting
                this.MouseMove += (s, e) =>
                {
                    // The flag is updated on every move, so the highlighted icon follows the
                    // pointer and the flag is already set when Click fires.
                    if (!isFixed) SetDelete(DeleteRegion.Contains(e.Location));
                };

                // Track mouse down for delete click handling
                this.MouseDown += (s, e) =>
                {
                    // Left presses re-check the position so DeleteRequested reflects where the
                    // press happened.
                    if (!isFixed && e.Button == MouseButtons.Left)
                        SetDelete(DeleteRegion.Contains(e.Location));
                };
            }

            private void SetDelete(bool value)
            {
                // Redundant updates return early, so moves within the same region do not repaint
                // the owning dropdown each time.
                if (deleteRequested == value)
                    return;

                deleteRequested = value;
                this.Owner?.Refresh();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                Graphics g = e.Graphics;
                System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);

                // Calculate gradient area
                bounds.X += 3;
                // For a 160x22 item the swatch starts at 3,1 and measures 154x19 when fixed or
                // 135x19 otherwise, leaving room for the 20 px delete icon.
                bounds.Y += 1;

                // Reduce width to accommodate delete button
                bounds.Width -= isFixed ? 6 : 25;
                bounds.Height -= 3;
                g.FillRectangle(Brushes.White, bounds);
                // Draw gradient
                if (preset?.Grips != null && preset.Grips.Count >= 2)
                {
                    // Draw a continuous gradient with 1px vertical lines
                    for (int i = 0; i < bounds.Width; i++)
                    {
                        // t runs from 0 to 1 across the swatch, one column per pixel, e.g. 154
                        // columns give steps of 1/153.
                        float t = (float)i / (bounds.Width - 1);

                        // Get interpolated color at this position
                        var color = InterpolateColor(t);

                        // A new Pen is made and disposed for each column; nothing is cached
                        // between paints.
                        using (var pen = new Pen(color))
                        {
                            g.DrawLine(pen, bounds.Left + i, bounds.Top, bounds.Left + i, bounds.Bottom);
                        }
                    }

                    // Draw drop shadow for the gradient area
                    System.Drawing.Rectangle cutrect = bounds; // Subtract 1 pixel for width and height
                    cutrect.Width -= 1;
                    cutrect.Height -= 1;

                    // Draw primary shadow (black outline)
                    using (var pen = new Pen(Color.FromArgb(80, Color.Black)))
                    {
                        g.DrawRectangle(pen, cutrect);
                    }

                    // Offset and draw white highlight
                    cutrect.Offset(1, 1); // Move 1 pixel right and 1 pixel down

                    using (var pen = new Pen(Color.FromArgb(150, Color.White)))
                    {
                        g.DrawRectangle(pen, cutrect);
                    }
                }

                // Draw cutout border for gradient
                g.DrawRectangle(Pens.Black, bounds);

                // Draw delete button (just the X icon) if not fixed
                if (!isFixed)
                {
                    // Fixed presets never draw the icon; the active variant shows while the
                    // pointer is over DeleteRegion.
                    Image deleteIcon = deleteRequested
                        ? Properties.Resources.Close_Toolbar_Active_20x20
                        : Properties.Resources.Close_Toolbar_20x20;

                    g.DrawImage(deleteIcon, DeleteRegion);
                }
            }

            /// <summary>
            /// Colour lookup used only to draw the preview swatch; it expects Grips sorted by
            /// factor, as ParseGradientXml and the built-in lists provide, and blends from the left
            /// grip's ColorRight to the right grip's ColorLeft.
            /// </summary>
            private Color InterpolateColor(float t)
            {
                // Clamp t to valid range
                t = Math.Max(0, Math.Min(1, t));

                // Handle edge cases
                if (t <= preset.Grips[0].Factor)
                    return preset.Grips[0].ColorLeft;
                if (t >= preset.Grips[preset.Grips.Count - 1].Factor)
                    return preset.Grips[preset.Grips.Count - 1].ColorRight;

                // Find surrounding grips
                GradientGrip leftGrip = preset.Grips[0];
                GradientGrip rightGrip = preset.Grips[preset.Grips.Count - 1];

                for (int i = 0; i < preset.Grips.Count - 1; i++)
                {
                    if (t >= preset.Grips[i].Factor && t <= preset.Grips[i + 1].Factor)
                    {
                        leftGrip = preset.Grips[i];
                        rightGrip = preset.Grips[i + 1];
                        break;
                    }
                }

                // Guard against division by zero
                double range = rightGrip.Factor - leftGrip.Factor;
                // Position inside the segment, e.g. grips at 0 and 0.25 with t 0.125 give t2 0.5;
                // a zero-width segment (two grips at one factor) yields 0 instead of dividing by
                // zero.
                float t2 = range > 0 ? (float)((t - leftGrip.Factor) / range) : 0;

                // Clamp t2 to valid range
                t2 = Math.Max(0, Math.Min(1, t2));

                // Handle hard cuts (where left color at next grip is different from right color at current grip)
                Color currentRightColor = leftGrip.ColorRight;
                Color nextLeftColor = rightGrip.ColorLeft;

                // Interpolate each component with proper clamping
                int a = Math.Max(0, Math.Min(255, (int)Math.Round(currentRightColor.A + (nextLeftColor.A - currentRightColor.A) * t2)));
                // Each channel is interpolated and rounded, e.g. black to red at t2 0.5 gives R =
                // 127.5, which Math.Round's default round-to-even rule turns into 128.
                int r = Math.Max(0, Math.Min(255, (int)Math.Round(currentRightColor.R + (nextLeftColor.R - currentRightColor.R) * t2)));
                int g = Math.Max(0, Math.Min(255, (int)Math.Round(currentRightColor.G + (nextLeftColor.G - currentRightColor.G) * t2)));
                int b = Math.Max(0, Math.Min(255, (int)Math.Round(currentRightColor.B + (nextLeftColor.B - currentRightColor.B) * t2)));

                return Color.FromArgb(a, r, g, b);
            }
        }


        // Gather saved presets and add them to the menu
        private void LoadUserGradients(ToolStripMenuItem presetsMenu)
        {
            // Each saved preset is an item named preset:<n> whose text is a whole gradient XML
            // fragment; only items that parse become menu entries.
            try
            {
                // Path to the Grasshopper gradients file
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper",
                    "grasshopper_gradients.xml"
                );

                // Check if file exists
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(settingsPath);

                // Find all gradient preset items
                XmlNodeList presetNodes = xmlDoc.SelectNodes("//Fragment[@name='Settings']/items/item[starts-with(@name, 'preset:')]");

                // Check if we have any gradients
                if (presetNodes == null || presetNodes.Count == 0)
                {
                    return;
                }

                for (int i = 0; i < presetNodes.Count; i++)
                {

                    XmlNode node = presetNodes[i];

                    // Get the preset name
                    string name = node.Attributes["name"].Value.Replace("preset:", "");

                    // Get the gradient XML data
                    string xmlContent = node.InnerText;

                    // Parse the gradient from XML
                    var preset = ParseGradientXml(xmlContent);

                    // Nodes that fail to parse are skipped without a message, but i has still
                    // counted them, so the captured index keeps matching the node's position in
                    // the query result, which DeleteUserGradientPreset uses to find it again.
                    if (preset != null)
                    {
                        preset.Name = name;

                        // Capture the actual XML node index at creation time
                        // This is important - we need the original index from the XML, not the menu item index
                        int capturedXmlIndex = i;

                        // Create menu item with preview
                        var customGradient = new GradientPreviewMenuItem(preset, false);

                        // Handle clicks - either apply the gradient or delete it
                        customGradient.Click += (s, e) =>
                        {
                            // The hover state at click time decides: over the X icon it asks for
                            // confirmation and deletes, elsewhere it applies the preset.
                            if (customGradient.DeleteRequested)
                            {
                                // Show confirmation dialog before deleting
                                DialogResult result = MessageBox.Show(
                                    "Are you sure you want to delete this gradient preset?",
                                    "Delete Preset",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question);

                                if (result == DialogResult.Yes)
                                {
                                    // Delete using the captured index
                                    DeleteUserGradientPreset(capturedXmlIndex);
                                }
                            }
                            else
                            {
                                ApplyGradientPreset(preset);
                            }
                        };
                        presetsMenu.DropDownItems.Add(customGradient);
                    }
                }
            }
            catch (Exception ex)
            {
                // A load failure only adds a Remark, leaving the built-ins and any presets added
                // before the failure in the menu.
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Could not load custom gradients: {ex.Message}");
            }
        }

        // Parse gradient from XML
        private GradientPreset ParseGradientXml(string xmlContent)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // The preset text is parsed as its own document; any XML, number or colour-range
                // error is caught below and makes the whole preset null.
                doc.LoadXml(xmlContent);

                GradientPreset preset = new GradientPreset();
                preset.Grips = new List<GradientGrip>();

                // Get all grips
                foreach (XmlNode gripNode in doc.SelectNodes("//chunk[@name='Grip']"))
                {
                    GradientGrip grip = new GradientGrip();

                    // Get colors
                    XmlNode leftColorNode = gripNode.SelectSingleNode("items/item[@name='Colour' and @index='0']/ARGB");
                    // A missing or malformed colour leaves the grip's default Color, whose ARGB
                    // components are all zero, and a missing factor leaves 0.
                    if (leftColorNode != null)
                    {
                        string[] colorParts = leftColorNode.InnerText.Split(';');
                        if (colorParts.Length == 4)
                        {
                            grip.ColorLeft = Color.FromArgb(
                                int.Parse(colorParts[0]),
                                int.Parse(colorParts[1]),
                                int.Parse(colorParts[2]),
                                int.Parse(colorParts[3]));
                        }
                    }

                    XmlNode rightColorNode = gripNode.SelectSingleNode("items/item[@name='Colour' and @index='1']/ARGB");
                    if (rightColorNode != null)
                    {
                        string[] colorParts = rightColorNode.InnerText.Split(';');
                        if (colorParts.Length == 4)
                        {
                            grip.ColorRight = Color.FromArgb(
                                int.Parse(colorParts[0]),
                                int.Parse(colorParts[1]),
                                int.Parse(colorParts[2]),
                                int.Parse(colorParts[3]));
                        }
                    }

                    // Get factor
                    XmlNode factorNode = gripNode.SelectSingleNode("items/item[@name='Factor']");
                    if (factorNode != null)
                    {
                        grip.Factor = double.Parse(factorNode.InnerText, CultureInfo.InvariantCulture);
                    }

                    preset.Grips.Add(grip);
                }

                // Sort grips by factor
                preset.Grips = preset.Grips.OrderBy(g => g.Factor).ToList();

                // Grips were sorted by factor just above because InterpolateColor's segment search
                // and edge checks expect ascending order.
                return preset;
            }
            catch
            {
                return null;
            }
        }

        // applygradientpreset function
        private void ApplyGradientPreset(GradientPreset preset)
        {
            // Record an undo step before making changes
            RecordUndoEvent("Apply Gradient Preset");

            // Disable events temporarily to prevent multiple updates
            gradient.GradientChanged -= OnGradientChanged; // Use the specific handler

            // Clear current gradient
            while (gradient.GripCount > 0)
            {
                // The handler is detached while grips are removed one by one from index 0 and
                // rebuilt, so any GradientChanged raised here does not reach OnGradientChanged;
                // the single ExpireSolution at the end recomputes once.
                gradient.RemoveGrip(0);
            }

            // Add new grips from preset
            foreach (var gripInfo in preset.Grips)
            {
                // Each grip is added by factor with both side colours set, preserving hard cuts
                // from the preset.
                var grip = gradient.AddGrip(gripInfo.Factor);
                grip.ColourLeft = gripInfo.ColorLeft;
                grip.ColourRight = gripInfo.ColorRight;
            }

            // Set as current
            currentPresetName = preset.Name;

            // Re-enable events
            gradient.GradientChanged += OnGradientChanged;

            // Force update
            ExpireSolution(true);
        }

        /// <summary>
        /// Returns one more than the largest numeric suffix among preset:&lt;n&gt; items, e.g.
        /// preset:0 and preset:3 give 4; non-numeric suffixes are ignored, and a missing file or
        /// any read error gives 0.
        /// </summary>
        private int GetNextPresetIndex()
        {
            try
            {
                // Path to the Grasshopper gradients file
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper",
                    "grasshopper_gradients.xml"
                );

                // If file doesn't exist, start with index 0
                if (!File.Exists(settingsPath))
                {
                    return 0;
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(settingsPath);

                // Find all gradient preset items
                XmlNodeList presetNodes = xmlDoc.SelectNodes("//Fragment[@name='Settings']/items/item[starts-with(@name, 'preset:')]");

                // Parse existing indices to find the highest
                int highestIndex = -1;
                foreach (XmlNode node in presetNodes)
                {
                    string presetName = node.Attributes["name"].Value;
                    string indexStr = presetName.Replace("preset:", "");

                    if (int.TryParse(indexStr, out int index))
                    {
                        highestIndex = Math.Max(highestIndex, index);
                    }
                }

                // Return next available index
                return highestIndex + 1;
            }
            catch
            {
                // If any error occurs, start with index 0
                return 0;
            }
        }

        // Adding gradients to the file functions

        // Save current configuration as the default gradient
        private void SaveUserDefaultGradient()
        {
            // Writes the current gradient as the item named default, the item LoadDefaultGradient
            // reads when a new component is created.
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper",
                    "grasshopper_gradients.xml"
                );

                XmlNode fragmentItemsNode;
                XmlDocument xmlDoc = GetOrCreateGradientsDocument(settingsPath, out fragmentItemsNode);

                // Double-check that we have a valid node to work with
                if (fragmentItemsNode == null)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Could not find settings node in gradients file");
                    return;
                }

                // Create gradient XML
                string gradientXml = GenerateGradientXml();

                // Update the existing default item, or prepend a new one
                XmlNode existingDefault = xmlDoc.SelectSingleNode("//Fragment[@name='Settings']/items/item[@name='default']");
                // A new default item is prepended at the front of the Settings items; an existing
                // one has its text replaced, so repeated saves do not add items.
                if (existingDefault == null)
                {
                    XmlElement defaultItem = xmlDoc.CreateElement("item");
                    defaultItem.SetAttribute("name", "default");
                    defaultItem.SetAttribute("type_name", "gh_string");
                    defaultItem.SetAttribute("type_code", "10");
                    defaultItem.InnerText = gradientXml;

                    fragmentItemsNode.PrependChild(defaultItem);
                }
                else
                {
                    existingDefault.InnerText = gradientXml;
                }

                // Ensure directory exists and save
                string directory = Path.GetDirectoryName(settingsPath);
                // The Grasshopper folder may not exist yet when the skeleton was built in memory,
                // so it is created before saving.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                xmlDoc.Save(settingsPath);
            }
            catch (Exception ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Could not save default gradient: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null for a missing file, a missing default item or any parse error, which sends
        /// LoadDefaultGradient to its Viridis fallback.
        /// </summary>
        private GradientPreset LoadUserDefaultGradient()
        {
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper",
                    "grasshopper_gradients.xml"
                );

                if (!File.Exists(settingsPath))
                {
                    return null;
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(settingsPath);

                // Find the default gradient item
                XmlNode defaultNode = xmlDoc.SelectSingleNode("//Fragment[@name='Settings']/items/item[@name='default']");
                if (defaultNode == null)
                {
                    return null;
                }

                // Get the gradient XML data
                string xmlContent = defaultNode.InnerText;

                // Parse the gradient from XML using existing method
                return ParseGradientXml(xmlContent);
            }
            catch
            {
                return null;
            }
        }

        //Adds the current gradient to the file
        private void AddCurrentGradientToPresets()
        {
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper",
                    "grasshopper_gradients.xml"
                );

                XmlNode fragmentItemsNode;
                XmlDocument xmlDoc = GetOrCreateGradientsDocument(settingsPath, out fragmentItemsNode);

                if (fragmentItemsNode == null)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Could not find settings node in gradients file");
                    return;
                }

                // Get the next available preset index
                int nextIndex = GetNextPresetIndex();

                // Create gradient XML
                string gradientXml = GenerateGradientXml();

                // Create item for the preset
                XmlElement presetItem = xmlDoc.CreateElement("item");
                // GetNextPresetIndex picked the suffix by reloading the file from disk, separately
                // from xmlDoc; the new item is then appended after the existing Settings items.
                presetItem.SetAttribute("name", "preset:" + nextIndex.ToString());
                presetItem.SetAttribute("type_name", "gh_string");
                presetItem.SetAttribute("type_code", "10");
                presetItem.InnerText = gradientXml;

                fragmentItemsNode.AppendChild(presetItem);

                // Ensure directory exists and save
                string directory = Path.GetDirectoryName(settingsPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                xmlDoc.Save(settingsPath);
            }
            catch (Exception ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Could not save gradient preset: {ex.Message}");
            }
        }

        // Delete gradient functions
        private void DeleteUserGradientPreset(int indexToDelete)
        {
            // indexToDelete is a position among the preset:* items in document order, not the
            // number in their names.
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper",
                    "grasshopper_gradients.xml"
                );

                XmlNode fragmentItemsNode;
                XmlDocument xmlDoc = GetOrCreateGradientsDocument(settingsPath, out fragmentItemsNode);

                // Get all preset nodes
                XmlNodeList presetNodes = xmlDoc.SelectNodes("//Fragment[@name='Settings']/items/item[starts-with(@name, 'preset:')]");

                // Convert to list for easier manipulation
                List<XmlNode> presetsList = new List<XmlNode>();
                foreach (XmlNode node in presetNodes)
                {
                    presetsList.Add(node);
                }

                // An out-of-range index changes nothing and saves nothing.
                if (indexToDelete >= 0 && indexToDelete < presetsList.Count)
                {
                    // Remove the specified node
                    fragmentItemsNode.RemoveChild(presetsList[indexToDelete]);
                    presetsList.RemoveAt(indexToDelete);

                    // Reindex the remaining presets
                    for (int i = 0; i < presetsList.Count; i++)
                    {
                        // The remaining presets are renamed preset:0 to preset:n-1 so names match
                        // positions again, e.g. deleting position 1 of preset:0, preset:1,
                        // preset:2 leaves preset:0 and preset:1.
                        presetsList[i].Attributes["name"].Value = "preset:" + i.ToString();
                    }

                    // Save the updated file
                    xmlDoc.Save(settingsPath);
                }
            }
            catch (Exception ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Could not delete gradient preset: " + ex.Message);
            }
        }
        #endregion

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.DepthMap;

        /// <summary>
        /// This GUID identifies the component type in saved Grasshopper files, so changing it stops
        /// existing definitions from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B7B37D-8237-46F6-94E4-321FAF8B3F11");

        public class NoImageMarginDropDown : ToolStripDropDownMenu
        {
            // Override layout to disable image margin
            protected override void OnLayout(LayoutEventArgs e)
            {
                // ShowImageMargin is set to false after each base layout pass, so the preset items
                // are laid out without the icon column.
                base.OnLayout(e);
                this.ShowImageMargin = false;
            }
        }
    }
}
