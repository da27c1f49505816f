/*
 * Rotates equirectangular panoramas on the GPU by a yaw, pitch and roll given in degrees, drawing
 * a small on-canvas preview and, when Run is true, writing full-size PNG files. SolveInstance
 * normalizes the inputs and lazily builds one shader program and full-screen quad through
 * EnsureInitialized. It then calls UpdatePreview for the selected index and RenderFullResolution
 * for each image. Both render through RenderRemapToFramebuffer into a throwaway framebuffer and
 * read the pixels back into a Bitmap. Source textures come from a per-component texture cache, and
 * every entry point makes this component's own GL context current before issuing GL calls. The
 * preview Bitmap is shared with EquirectRemapComponentAttributes, which draws it inside an
 * enlarged component body.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using OpenTK.Graphics.OpenGL4;
using Rhino.Geometry;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Drawing.Point;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component for applying seamless UV offset to equirectangular images.
    /// Uses OpenTK for OpenGL rendering and vector-based orientation input (X=Yaw, Y=Pitch, Z=Roll).
    /// </summary>
    public class EquirectangularRemap : GH_Component
    {
        // Unique instance ID
        private readonly Guid instanceId;

        /// <summary>
        /// Created in the constructor with the instance ID and owned by this component; methods
        /// make it current before GL work, and DisposeResources disposes it and sets it to null.
        /// </summary>
        private EquirectRemapOpenGLContext? glContext;

        // OpenGL resources
        private int shaderProgram;
        /// <summary>
        /// Vertex array and buffer for the four-corner quad built in InitializeOpenGL; zero means
        /// not created or already deleted.
        /// </summary>
        private int vao;
        private int vbo;
        /// <summary>
        /// Last preview render, replaced and disposed by UpdatePreview and read by the attributes'
        /// Render through GetPreviewBitmap.
        /// </summary>
        private Bitmap? previewBitmap;
        private EquirectRemapTextureCache? textureCache;

        // Group of initialization flags and variables
        private bool isInitialized;
        /// <summary>
        /// Guards one-time GL setup in EnsureInitialized and teardown in DisposeResources so the
        /// two cannot interleave.
        /// </summary>
        private readonly object initLock = new object();

        // Preview caching
        private string previewImagePath = "";
        /// <summary>
        /// Inputs of the last rendered preview; SolveInstance compares the current inputs against
        /// these to skip re-rendering when nothing changed.
        /// </summary>
        private double previewYaw = -999;
        private double previewPitch = -999;
        private double previewRoll = -999;
        /// <summary>
        /// Starts below any clamped index, so the first solve that reaches the preview check always
        /// renders a preview.
        /// </summary>
        private int lastPreviewIndex = -1;

        public EquirectangularRemap()
          : base(
            "Projection | Equirectangular UV Offset",
            "Equirectangular UV Offset",
            @"Applies a seamless UV offset to an equirectangular image, preserving its spherical projection.
    ======================================================
    This script is based on the code by Sam Example, available at
    https://code.example/sample/equirectangular_remap/src/master/shaders/
    ======================================================",
            "StreetDataInsight",
            "06 | Projection")
        {
            // Generate unique ID for this instance
            instanceId = Guid.NewGuid();

            // Initialize the texture cache
            textureCache = new EquirectRemapTextureCache();

            // A context creation failure is rewrapped, so constructing the component fails with a
            // message naming OpenGL.
            try
            {
                // Create the OpenGL context using our specialized context class
                glContext = new EquirectRemapOpenGLContext(instanceId);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to initialize OpenGL context: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// SolveInstance reads these inputs by position 0 to 4, so reordering them requires
        /// changing those reads too.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_FilePath(),
                "Panorama",
                "Pano",
                "Source equirectangular image paths.",
                GH_ParamAccess.list
            );
            pManager.AddIntegerParameter(
                "Index",
                "Index",
                "Index of the image to preview.",
                GH_ParamAccess.item,
                0
            );
            // Values are degrees; RenderRemapToFramebuffer converts them to radians before the
            // shader sees them.
            pManager.AddVectorParameter(
                "Camera",
                "Camera",
                "Camera orientations stored as Vector3d, where X = Heading, Y = Pitch, and Z = Roll (degrees).",
                GH_ParamAccess.list
            );
            pManager.AddParameter(
                new Param_FilePath(),
                "Directory",
                "Dir",
                @"Optional path for saving the remapped images.
- If ends with image extension (.png, .jpg), used as base name.
- If directory or empty, saves with timestamped names.",
                GH_ParamAccess.item
            );
            pManager.AddBooleanParameter(
                "Run",
                "Run",
                "A boolean value to process at full resolution.",
                GH_ParamAccess.item,
                false
            );
            // Index and Run stay required but have defaults, so only the paths, the cameras and
            // the save path can be left unconnected.
            pManager[0].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Output 0 holds one path per input image only when Run is true; output 1 holds the
            // elapsed time text.
            pManager.AddParameter(
                new Param_FilePath(),
                "Image",
                "Img",
                "Paths to the remapped images.",
                GH_ParamAccess.list
            );
            pManager.AddTextParameter(
                "Time",
                "Time",
                "Elapsed time performing the equirectangular image remapping process.",
                GH_ParamAccess.item
            );
        }

        /// <summary>
        /// Builds the shader program and quad once per component; if InitializeOpenGL throws,
        /// isInitialized stays false and the next solve tries again.
        /// </summary>
        private void EnsureInitialized()
        {
            lock (initLock)
            {
                if (!isInitialized)
                {
                    try
                    {
                        // The context must be current before any GL object is created, since the
                        // objects belong to that context.
                        glContext!.MakeCurrent();
                        InitializeOpenGL();
                        isInitialized = true;
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Failed to initialize OpenGL resources: " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the inputs, pads the camera list to one orientation per image, refreshes the
        /// preview for the clamped Index when its inputs changed, and renders every image at full
        /// size only when Run is true.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> imgPaths = new List<string>();
            int currentIndex = 0;
            List<Vector3d> cameras = new List<Vector3d>();
            string savePath = "";
            bool run = false;

            // A missing path list, index or Run value ends the solve without setting outputs;
            // missing cameras or a missing save path fall back to defaults further down.
            if (!DA.GetDataList(0, imgPaths)) return;
            if (!DA.GetData(1, ref currentIndex)) return;
            DA.GetDataList(2, cameras);
            DA.GetData(3, ref savePath);
            if (!DA.GetData(4, ref run)) return;

            // With no paths both outputs are cleared; otherwise Index is clamped into range, e.g.
            // Index 7 with 3 paths previews item 2 and Index -1 previews item 0.
            if (imgPaths == null || imgPaths.Count == 0)
            {
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "");
                return;
            }

            // Clamp index to valid range
            if (currentIndex < 0) currentIndex = 0;
            else if (currentIndex >= imgPaths.Count) currentIndex = imgPaths.Count - 1;

            // Validate current image exists
            if (string.IsNullOrEmpty(imgPaths[currentIndex]) || !File.Exists(imgPaths[currentIndex]))
            {
                // If the image chosen for preview is missing, the whole solve stops, even when Run
                // is set and other paths exist.
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "");
                return;
            }

            // Ensure camera list has sufficient elements
            if (cameras == null || cameras.Count == 0)
            {
                // No cameras gives every image zero rotation, one camera is copied to every image,
                // and a shorter list is padded with its last entry, e.g. 3 images with [A, B]
                // becomes [A, B, B]; cameras beyond the image count are ignored.
                cameras = new List<Vector3d>();
                for (int i = 0; i < imgPaths.Count; i++)
                {
                    cameras.Add(new Vector3d(0.0, 0.0, 0.0));
                }
            }
            else if (cameras.Count == 1 && imgPaths.Count > 1)
            {
                var baseCamera = cameras[0];
                cameras.Clear();
                for (int i = 0; i < imgPaths.Count; i++)
                {
                    cameras.Add(baseCamera);
                }
            }
            else if (cameras.Count < imgPaths.Count)
            {
                var lastCam = cameras.Count > 0 ?
                    cameras[cameras.Count - 1] :
                    new Vector3d(0.0, 0.0, 0.0);
                while (cameras.Count < imgPaths.Count)
                {
                    cameras.Add(lastCam);
                }
            }

            // Check if we need to render the current image for preview
            bool needPreview = false;
            double currentYaw = cameras[currentIndex].X;
            double currentPitch = cameras[currentIndex].Y;
            double currentRoll = cameras[currentIndex].Z;

            // A new path, a new index or any angle change above 0.001 degrees triggers a new
            // preview; otherwise the current preview Bitmap is kept.
            if (imgPaths[currentIndex] != previewImagePath ||
                Math.Abs(currentYaw - previewYaw) > 0.001 ||
                Math.Abs(currentPitch - previewPitch) > 0.001 ||
                Math.Abs(currentRoll - previewRoll) > 0.001 ||
                currentIndex != lastPreviewIndex)
            {
                needPreview = true;
            }

            try
            {
                // EnsureInitialized runs inside the try, so shader or context failures surface as
                // a runtime error on the component instead of escaping the solve.
                EnsureInitialized();
                glContext.MakeCurrent();

                // Reset OpenGL state
                ResetOpenGLState();

                // Generate preview only for the current image
                if (needPreview)
                {
                    UpdatePreview(imgPaths[currentIndex], currentYaw, currentPitch, currentRoll);
                    // These inputs are recorded only after UpdatePreview returns, so if it throws
                    // they stay unchanged and the next solve tries the preview again.
                    previewImagePath = imgPaths[currentIndex];
                    previewYaw = currentYaw;
                    previewPitch = currentPitch;
                    previewRoll = currentRoll;
                    lastPreviewIndex = currentIndex;

                    // Force canvas refresh to update preview
                    if (this.Attributes != null)
                    {
                        // Expiring the layout makes Grasshopper redraw the component, so the new
                        // preview Bitmap shows up.
                        this.Attributes.ExpireLayout();
                    }
                }

                List<string> renderedPaths = new List<string>();
                // Timing starts after the preview, so the reported time covers only the
                // full-resolution loop.
                DateTime startTime = DateTime.Now;

                // Process full resolution if Run is true - ALL IMAGES
                if (run)
                {
                    for (int index = 0; index < imgPaths.Count; index++)
                    {
                        // A missing file gets an empty entry instead of being skipped, which keeps
                        // output item i matched to input path i.
                        if (string.IsNullOrEmpty(imgPaths[index]) || !File.Exists(imgPaths[index]))
                        {
                            renderedPaths.Add("");
                            continue;
                        }

                        double yaw = cameras[index].X;
                        double pitch = cameras[index].Y;
                        double roll = cameras[index].Z;

                        // The loop index is passed so each file name carries idxNNNN, which keeps
                        // names distinct for images that share a source and an orientation.
                        string savedPath = RenderFullResolution(imgPaths[index], yaw, pitch, roll, savePath, index);
                        renderedPaths.Add(savedPath);
                    }
                }

                // Clean up OpenGL state after each iteration
                CleanupIterationState();

                TimeSpan elapsed = DateTime.Now - startTime;
                // Without Run the time text is empty and output 0 is an empty list.
                string elapsedText = run ?
                    $"{elapsed.TotalSeconds:0.00} seconds" :
                    "";

                DA.SetDataList(0, renderedPaths);
                DA.SetData(1, elapsedText);
            }
            catch (Exception ex)
            {
                // Any GL, IO or image error ends up here; the message is shown on the component,
                // output 0 becomes an empty list and output 1 the text Error.
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error en renderizado GPU: {ex.Message}");
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "Error");
            }
        }

        /// <summary>
        /// Resets critical OpenGL state between component iterations
        /// </summary>
        private void ResetOpenGLState()
        {
            // Unbinds textures, framebuffers, vertex array, buffer and program, so each solve
            // starts from default bindings whatever a previous, possibly aborted, solve left
            // bound.
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
            GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
            GL.BindVertexArray(0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.UseProgram(0);
            GL.Flush();
        }

        /// <summary>
        /// Cleans up state after processing each image
        /// </summary>
        private void CleanupIterationState()
        {
            // Finish blocks until all queued GL work is done, so nothing from this solve is still
            // running when the method returns.
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.UseProgram(0);
            GL.Flush();
            GL.Finish();
        }

        private void InitializeOpenGL()
        {
            // Maps the quad's corners from -1..1 to uv 0..1, so each fragment knows its position
            // in the output panorama.
            string vertexShaderSource = @"
    #version 430 core
    layout(location = 0) in vec2 aPos;
    out vec2 uv;
    void main() {
        uv = aPos * 0.5 + 0.5;
        gl_Position = vec4(aPos, 0.0, 1.0);
    }";

            // Per output pixel, uv becomes a unit direction (lon = (u*2-1)*pi, lat = v*pi - pi/2),
            // is rotated by roll, then pitch, then yaw (the rightmost matrix applies first), and
            // the source is sampled where that direction lands. Yaw about the vertical axis adds
            // to longitude: with yaw 90 degrees, output u = 0.5 samples u = 0.75. Because atan
            // returns lon in -pi..pi, sampled u stays within 0..1, so the left and right edges
            // meet without a seam. The v mapping back is inverted: with zero angles, uv (0.25,
            // 0.25) samples (0.25, 0.75).
            string fragmentShaderSource = @"
    #version 430 core
    in vec2 uv;
    out vec4 FragColor;
    uniform sampler2D equirect;
    uniform float yaw;
    uniform float pitch;
    uniform float roll;
    
    const float PI = 3.14159265359;
    
    vec3 uvToCartesian(vec2 texCoord) {
        float lon = (texCoord.x * 2.0 - 1.0) * PI;
        float lat = texCoord.y * PI - PI * 0.5;
        
        float x = cos(lat) * sin(lon);
        float y = sin(lat);
        float z = cos(lat) * cos(lon);
        
        return vec3(x, y, z);
    }
    
    vec2 cartesianToUV(vec3 dir) {
        float lon = atan(dir.x, dir.z);
        float lat = asin(clamp(dir.y, -1.0, 1.0));
        
        float u = 0.5 + (lon / (2.0 * PI));
        float v = 1.0 - ((lat + PI * 0.5) / PI);
        
        return vec2(u, v);
    }
    
    mat3 rotationMatrix(float yaw, float pitch, float roll) {
        float cy = cos(yaw);
        float sy = sin(yaw);
        float cp = cos(pitch);
        float sp = sin(pitch);
        float cr = cos(roll);
        float sr = sin(roll);
        
        mat3 yawMat = mat3(
            cy, 0.0, -sy,
            0.0, 1.0, 0.0,
            sy, 0.0, cy
        );
        
        mat3 pitchMat = mat3(
            1.0, 0.0, 0.0,
            0.0, cp, -sp,
            0.0, sp, cp
        );
        
        mat3 rollMat = mat3(
            cr, sr, 0.0,
           -sr, cr, 0.0,
            0.0, 0.0, 1.0
        );
        
        return yawMat * pitchMat * rollMat;
    }
    
    void main() {
        vec3 dir = uvToCartesian(uv);
        mat3 rotMat = rotationMatrix(yaw, pitch, roll);
        vec3 rotatedDir = rotMat * dir;
        vec2 newUV = cartesianToUV(rotatedDir);
        FragColor = texture(equirect, newUV);
    }";

            // Create shader program
            int vertexShader = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(vertexShader, vertexShaderSource);
            GL.CompileShader(vertexShader);
            // A non-empty info log counts as failure, so compiler warnings also abort
            // initialization with the log text.
            string infoLog = GL.GetShaderInfoLog(vertexShader);
            if (!string.IsNullOrEmpty(infoLog))
            {
                throw new InvalidOperationException("Vertex shader error: " + infoLog);
            }

            int fragmentShader = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(fragmentShader, fragmentShaderSource);
            GL.CompileShader(fragmentShader);
            infoLog = GL.GetShaderInfoLog(fragmentShader);
            if (!string.IsNullOrEmpty(infoLog))
            {
                throw new InvalidOperationException("Fragment shader error: " + infoLog);
            }

            // Create and link program
            shaderProgram = GL.CreateProgram();
            GL.AttachShader(shaderProgram, vertexShader);
            GL.AttachShader(shaderProgram, fragmentShader);
            GL.LinkProgram(shaderProgram);
            // Link messages are handled the same way; the shader objects are deleted only after
            // the link produced an empty log.
            infoLog = GL.GetProgramInfoLog(shaderProgram);
            if (!string.IsNullOrEmpty(infoLog))
            {
                throw new InvalidOperationException("Shader program error: " + infoLog);
            }

            // A linked program keeps its compiled code, so the separate shader objects are no
            // longer needed.
            GL.DeleteShader(vertexShader);
            GL.DeleteShader(fragmentShader);

            // Create vertex buffer
            float[] vertices = new float[]
            {
                -1.0f, -1.0f,
                 1.0f, -1.0f,
                 1.0f,  1.0f,
                -1.0f,  1.0f
            };

            // The four corners, drawn as a triangle fan, make two triangles covering the whole
            // viewport; each vertex is two floats, matching attribute 0 with an 8-byte stride.
            vao = GL.GenVertexArray();
            vbo = GL.GenBuffer();

            GL.BindVertexArray(vao);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, sizeof(float) * vertices.Length, vertices, BufferUsageHint.StaticDraw);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
            GL.EnableVertexAttribArray(0);

            // Ensure proper initialization
            GL.Flush();
            // Waits for the buffer upload and setup to finish before the caller sets
            // isInitialized.
            GL.Finish();
        }

        /// <summary>
        /// Renders the selected panorama at 300 by 150 into a temporary texture-backed framebuffer
        /// and stores the readback in previewBitmap; the 2:1 size matches the area reserved in the
        /// attributes' Layout.
        /// </summary>
        private void UpdatePreview(string imgPath, double yawDeg, double pitchDeg, double rollDeg)
        {
            glContext!.MakeCurrent();

            EquirectRemapTextureCache.CachedRemapTexture? cachedImage = textureCache!.GetTexture(imgPath);
            // If the cache yields no texture, the previous preview Bitmap stays in place.
            if (cachedImage == null) return;

            // Preview size with correct 2:1 aspect ratio for equirectangular images
            int previewHeight = 150;
            int previewWidth = previewHeight * 2; // 2:1 aspect ratio

            // Create temporary framebuffer
            int tempTexture = GL.GenTexture();
            int tempFBO = GL.GenFramebuffer();

            try
            {
                GL.BindTexture(TextureTarget.Texture2D, tempTexture);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba,
                    previewWidth, previewHeight, 0, OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, tempFBO);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, tempTexture, 0);

                // The viewport must match the target size, or the quad would cover only part of
                // the texture.
                GL.Viewport(0, 0, previewWidth, previewHeight);

                // Apply equirectangular remapping
                RenderRemapToFramebuffer(cachedImage.TextureId, yawDeg, pitchDeg, rollDeg);

                // Read back the remapped image - explicitly keep alpha channel
                if (previewBitmap != null)
                    previewBitmap.Dispose();

                previewBitmap = new Bitmap(previewWidth, previewHeight, PixelFormat.Format32bppArgb);
                BitmapData data = previewBitmap.LockBits(
                    new Rectangle(0, 0, previewWidth, previewHeight),
                    ImageLockMode.WriteOnly,
                    PixelFormat.Format32bppArgb);

                // GL Bgra byte order matches the in-memory B, G, R, A layout of Format32bppArgb,
                // and at 4 bytes per pixel the Bitmap stride equals width times 4, the same tight
                // packing ReadPixels writes, e.g. 1200 bytes per row here.
                GL.ReadPixels(0, 0, previewWidth, previewHeight, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);

                previewBitmap.UnlockBits(data);
                // ReadPixels returns the bottom row first, so a vertical flip puts row 0 at the
                // top as GDI+ expects.
                previewBitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);

                GL.Flush();
            }
            finally
            {
                // The texture and framebuffer are deleted on every path, exceptions included, so
                // repeated previews do not pile up GPU objects.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
                GL.BindTexture(TextureTarget.Texture2D, 0);
                GL.DeleteFramebuffer(tempFBO);
                GL.DeleteTexture(tempTexture);

                GL.Flush();
            }
        }

        /// <summary>
        /// Follows the same render path as the preview, but at the source texture's own width and
        /// height, then saves the result as PNG; returns the written path, or an empty string when
        /// the cache yields no texture.
        /// </summary>
        private string RenderFullResolution(string imgPath, double yawDeg, double pitchDeg, double rollDeg, string savePath, int imageIndex)
        {
            glContext!.MakeCurrent();

            EquirectRemapTextureCache.CachedRemapTexture? cachedImage = textureCache!.GetTexture(imgPath);
            if (cachedImage == null) return "";

            int width = cachedImage.Width;
            int height = cachedImage.Height;

            // Create framebuffer for full resolution
            int texture = GL.GenTexture();
            int fbo = GL.GenFramebuffer();

            try
            {
                GL.BindTexture(TextureTarget.Texture2D, texture);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, texture, 0);

                GL.Viewport(0, 0, width, height);

                // Apply equirectangular remapping
                RenderRemapToFramebuffer(cachedImage.TextureId, yawDeg, pitchDeg, rollDeg);

                // Read back the full resolution image
                Bitmap fullResImage = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                BitmapData data = fullResImage.LockBits(
                    new Rectangle(0, 0, width, height),
                    ImageLockMode.WriteOnly,
                    PixelFormat.Format32bppArgb);

                // As with the preview, 4-byte pixels keep the Bitmap rows and the GL rows the same
                // length, so the whole image copies in one call.
                GL.ReadPixels(0, 0, width, height, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);

                fullResImage.UnlockBits(data);
                fullResImage.RotateFlip(RotateFlipType.RotateNoneFlipY);

                // Save the full resolution image
                string outputPath = GenerateOutputPath(imgPath, savePath, yawDeg, pitchDeg, rollDeg, imageIndex);

                // Ensure directory exists
                string? directory = Path.GetDirectoryName(outputPath);
                // Creates the folder when a save path names a file in a folder that does not exist
                // yet; the bitmap is then encoded as PNG whatever extension the path ends with.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Save the image
                fullResImage.Save(outputPath, ImageFormat.Png);
                fullResImage.Dispose();

                GL.Flush();
                GL.Finish();

                return outputPath;
            }
            finally
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
                GL.BindTexture(TextureTarget.Texture2D, 0);
                GL.DeleteFramebuffer(fbo);
                GL.DeleteTexture(texture);

                GL.Flush();
                GL.Finish();
            }
        }

        /// <summary>
        /// Builds an output name from the source name, a four-digit index, the angles and a
        /// microsecond timestamp. For source pano.jpg, index 3, yaw 90, pitch -10.5 and roll 0,
        /// camParams is y90p00_p-10p50_r0p00; with an empty savePath the file is
        /// pano_idx0003_remap_y90p00_p-10p50_r0p00_&lt;timestamp&gt;.png in the temp folder.
        /// </summary>
        private string GenerateOutputPath(string imgPath, string savePath, double yaw, double pitch, double roll, int imageIndex)
        {
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_ffffff");

            // Format camera parameters with index to ensure unique filenames
            string camParams = $"y{yaw:F2}_p{pitch:F2}_r{roll:F2}".Replace(".", "p");
            string fileName = $"idx{imageIndex:D4}"; // Four-digit index with leading zeros

            if (string.IsNullOrEmpty(savePath))
            {
                // Save in temp directory with index, camera params and timestamp
                string baseName = Path.GetFileNameWithoutExtension(imgPath);
                return Path.Combine(Path.GetTempPath(), $"{baseName}_{fileName}_remap_{camParams}_{timestamp}.png");
            }

            // An existing folder gets the same name pattern as the temp-folder case.
            if (Directory.Exists(savePath))
                return Path.Combine(savePath, $"{Path.GetFileNameWithoutExtension(imgPath)}_{fileName}_remap_{camParams}_{timestamp}.png");

            // Without an extension, append .png
            if (!Path.HasExtension(savePath))
            {
                savePath += ".png";
            }

            // Use the path as base name
            string directory = Path.GetDirectoryName(savePath) ?? "";
            string nameWithoutExt = Path.GetFileNameWithoutExtension(savePath);
            string ext = Path.GetExtension(savePath);
            // Any other save path is used as a base file name: renders/pano first becomes
            // renders/pano.png, then renders/pano_idx0003_y90p00_p-10p50_r0p00_<timestamp>.png,
            // without the remap tag.
            return Path.Combine(directory, $"{nameWithoutExt}_{fileName}_{camParams}_{timestamp}{ext}");
        }

        /// <summary>
        /// Draws the quad with the remap program, sampling textureId through unit 0 and passing the
        /// angles in radians, e.g. 90 degrees becomes about 1.5708; the caller must already have
        /// bound the target framebuffer and set the viewport.
        /// </summary>
        private void RenderRemapToFramebuffer(int textureId, double yawDeg, double pitchDeg, double rollDeg)
        {
            GL.UseProgram(shaderProgram);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, textureId);
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "equirect"), 0);
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "yaw"), (float)(yawDeg * System.Math.PI / 180.0));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "pitch"), (float)(pitchDeg * System.Math.PI / 180.0));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "roll"), (float)(rollDeg * System.Math.PI / 180.0));

            GL.BindVertexArray(vao);
            GL.DrawArrays(PrimitiveType.TriangleFan, 0, 4);

            // Ensure rendering completes before reading pixels
            GL.Finish();
        }

        /// <summary>
        /// Provides access to the current preview bitmap for custom rendering
        /// </summary>
        public Bitmap? GetPreviewBitmap()
        {
            // Returns the shared instance, not a copy, and UpdatePreview disposes it when the next
            // preview replaces it.
            return previewBitmap;
        }

        public override void CreateAttributes()
        {
            // Swaps in the attributes that enlarge the component body and draw the preview.
            m_attributes = new EquirectRemapComponentAttributes(this);
        }

        // Destructor to ensure resource cleanup
        ~EquirectangularRemap()
        {
            // Runs on the finalizer thread; DisposeResources swallows any exception raised there.
            DisposeResources();
        }

        // Comprehensive cleanup method
        public void DisposeResources()
        {
            // Deletes GL objects only when setup completed, zeroing each handle so a second call
            // skips them, then releases the preview Bitmap and the context; an exception stops
            // teardown at that step without being reported.
            lock (initLock)
            {
                try
                {
                    if (isInitialized && glContext != null)
                    {
                        // The context must be current for the deletes to reach the objects created
                        // in it.
                        glContext.MakeCurrent();

                        // Delete OpenGL resources
                        if (shaderProgram != 0)
                        {
                            GL.DeleteProgram(shaderProgram);
                            shaderProgram = 0;
                        }

                        if (vao != 0)
                        {
                            GL.DeleteVertexArray(vao);
                            vao = 0;
                        }

                        if (vbo != 0)
                        {
                            GL.DeleteBuffer(vbo);
                            vbo = 0;
                        }

                        // Clear texture cache
                        if (textureCache != null)
                        {
                            textureCache.ClearCache();
                        }

                        // Make sure all OpenGL operations are completed
                        GL.Flush();
                        GL.Finish();
                    }

                    if (previewBitmap != null)
                    {
                        previewBitmap.Dispose();
                        previewBitmap = null;
                    }

                    // Dispose GL context
                    if (glContext != null)
                    {
                        glContext.Dispose();
                        glContext = null;
                    }

                    isInitialized = false;
                }
                catch (Exception)
                {
                    // Silently handle disposal errors - no logging
                }
            }
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => Properties.Resources.EquirectangularUV;

        /// <summary>
        /// Grasshopper matches saved definitions to this component by this fixed identifier, so it
        /// must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("81EFF9D8-7974-4857-934C-43CA52606477");
    }

    /// <summary>
    /// Custom attributes for rendering equirectangular remap preview in component
    /// </summary>
    public class EquirectRemapComponentAttributes : Grasshopper.Kernel.Attributes.GH_ComponentAttributes
    {
        public EquirectRemapComponentAttributes(EquirectangularRemap owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Fixes the body at 300 by 150, the same size as the preview Bitmap, and lays out the
        /// parameter grips along its sides.
        /// </summary>
        protected override void Layout()
        {
            // Snaps the pivot to integer coordinates before the bounds are built from it.
            Pivot = GH_Convert.ToPoint(Pivot);

            // Increased width and set a fixed height matching the preview size
            m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, 300, 150);

            // Set input and output parameters
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);

            // Update the final bounds
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        /// <summary>
        /// Only the Objects channel gets custom drawing: the standard component first, then the
        /// preview area on top of its body.
        /// </summary>
        protected override void Render(Grasshopper.GUI.Canvas.GH_Canvas canvas, Graphics graphics, Grasshopper.GUI.Canvas.GH_CanvasChannel channel)
        {
            if (channel != Grasshopper.GUI.Canvas.GH_CanvasChannel.Objects)
            {
                // Use default rendering for other channels
                base.Render(canvas, graphics, channel);
                return;
            }

            // First render the standard component appearance
            base.Render(canvas, graphics, channel);

            // Calculate preview area
            RectangleF innerBoundsF = m_innerBounds;
            // Converted to an integer rectangle for the GDI+ fill, shadow and border calls.
            Rectangle previewBounds = GH_Convert.ToRectangle(innerBoundsF);

            // Draw preview area background
            if (Grasshopper.GUI.Canvas.GH_Canvas.ZoomFadeLow > 0)
            {
                // The preview draws only while the canvas zoom fade is above zero, inset 3 pixels
                // inside the border on a white backing.
                Rectangle innerRect = previewBounds;
                innerRect.Inflate(-3, -3);
                graphics.FillRectangle(Brushes.White, innerRect);

                // Get the owner's preview bitmap and draw it
                EquirectangularRemap? owner = Owner as EquirectangularRemap;
                Bitmap? previewBitmap = owner?.GetPreviewBitmap();

                // The 300 by 150 Bitmap is scaled into the inset 294 by 144 rectangle, staying
                // close to 2:1.
                if (previewBitmap != null)
                {
                    // Draw the preview with correct aspect ratio
                    graphics.DrawImage(previewBitmap, innerRect);
                }
                else
                {
                    // No preview available
                    Point point = new Point(innerRect.Left + (innerRect.Width / 2), innerRect.Top + (innerRect.Height / 2));

                    // Both branches draw the same placeholder text; at zoom 1 the point is first
                    // shifted one pixel down.
                    if (canvas.Viewport.Zoom == 1.0f)
                    {
                        point.Offset(0, 1);
                        Grasshopper.GUI.GH_GraphicsUtil.RenderCenteredText(graphics, "Preview",
                            Grasshopper.Kernel.GH_FontServer.ConsoleAdjusted, Color.Gray, point);
                    }
                    else
                        Grasshopper.GUI.GH_GraphicsUtil.RenderCenteredText(graphics, "Preview",
                            Grasshopper.Kernel.GH_FontServer.ConsoleAdjusted, Color.Gray, point);
                }

                Grasshopper.GUI.GH_GraphicsUtil.ShadowRectangle(graphics, previewBounds, 10, 50);
            }

            // Apply zoom fade effect
            if (Grasshopper.GUI.Canvas.GH_Canvas.ZoomFadeLow < 255)
            {
                // The white overlay's alpha is 255 minus the fade level, e.g. fade 0 covers the
                // area completely and fade 255 adds nothing, so the preview fades along with the
                // canvas zoom fade.
                Brush fadeBrush = new SolidBrush(Color.FromArgb(255 - Grasshopper.GUI.Canvas.GH_Canvas.ZoomFadeLow, Color.White));
                graphics.FillRectangle(fadeBrush, previewBounds);
                fadeBrush.Dispose();
            }

            // Draw a border around preview area
            graphics.DrawRectangle(Pens.Black, previewBounds);
        }
    }
}
