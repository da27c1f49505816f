/*
 * Reprojects an equirectangular panorama into a rectilinear (gnomonic) view on the GPU, as a
 * Grasshopper component. SolveInstance reads the inputs. On the first solve, EnsureInitialized
 * builds the shader, the quad and the framebuffer in this instance's own OpenGL context. After
 * that, a 180×180 preview bitmap is redrawn only when the image or the view angles change, and
 * when Run is true the view is rendered at Width×Height and saved as a PNG. Both renders share one
 * framebuffer and one draw routine, and they sample a texture that CustomGnomonicTextureCache
 * loads once per file path. GL objects, the preview and the context are released in
 * DisposeResources, which the finalizer also calls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using System.Collections.Concurrent;
using Timer = System.Windows.Forms.Timer;



namespace StreetDataInsight
{
    public class CustomGnomonic : GH_Component
    {
        /// <summary>
        /// Random per component instance; its first 8 hex digits tag the GL window title and every
        /// output file name this instance writes.
        /// </summary>
        private readonly Guid instanceId;
        /// <summary>
        /// Stays null if context creation threw in the constructor; EnsureInitialized then does
        /// nothing, and the later MakeCurrent call in SolveInstance throws, which lands in its
        /// catch block.
        /// </summary>
        private CustomGnomonicGLContext glContext;
        
        // OpenGL resources
        private int shaderProgram;
        /// <summary>
        /// OpenGL object names for the shader program, quad and framebuffer; zero means not created
        /// or already deleted, and DisposeResources tests for zero before deleting.
        /// </summary>
        private int vao;
        private int vbo;
        private int fbo;
        /// <summary>
        /// Two colour targets for the one framebuffer: previewTexture is always 180×180, and
        /// outputTexture is resized to Width×Height on every full render.
        /// </summary>
        private int previewTexture;
        private int outputTexture;
        /// <summary>
        /// Owned by this component; UpdatePreview disposes the old bitmap and assigns a new one
        /// each time it redraws.
        /// </summary>
        private Bitmap previewBitmap;
        
        // Texture cache
        private CustomGnomonicTextureCache textureCache;
        
        // State tracking
        private bool isInitialized = false;
        /// <summary>
        /// Guards isInitialized so that the one-time GL setup runs at most once, even if two calls
        /// race.
        /// </summary>
        private readonly object initLock = new object();

        // Tracking de cambios para preview
        private string lastImagePath = "";
        /// <summary>
        /// Sentinel starting values that differ from the defaults, so the first solve always counts
        /// as a change; previewNeedsUpdate forces that first redraw as well.
        /// </summary>
        private double lastFov = -1;
        private double lastHeading = -999;
        private double lastPitch = -999;
        private double lastRoll = -999;
        private bool previewNeedsUpdate = true;

        /// <summary>
        /// Creates the per-instance texture cache and GL context at construction; a context failure
        /// is reported as an error message instead of throwing out of the constructor.
        /// </summary>
        public CustomGnomonic()
          : base("Projection | Custom Gnomonic", "Custom Gnomonic",
            "Transforms equirectangular panoramas by modifying their field of view.",
            "StreetDataInsight", "06 | Projection")
        {
            this.instanceId = Guid.NewGuid();
            this.textureCache = new CustomGnomonicTextureCache();
            
            try
            {
                this.glContext = new CustomGnomonicGLContext(instanceId);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error al crear contexto OpenGL: {ex.Message}");
            }
        }

        /// <summary>
        /// SolveInstance reads these inputs by index in this order: 0 Panorama, 1 FOV, 2 Camera, 3
        /// Width, 4 Height, 5 Directory, 6 Run.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(), "Panorama", "Pano", "Path to the equirectangular image to process.", GH_ParamAccess.item);
            pManager.AddNumberParameter("FOV", "FOV", "Field of view in degrees.", GH_ParamAccess.item, 90.0);
            pManager.AddVectorParameter("Camera", "Camera", "Vector3d where X = Heading, Y = Pitch, Z = Roll (in degrees).", GH_ParamAccess.item, new Vector3d(0, 0, 0));
            pManager.AddIntegerParameter("Width", "Width", "Output image width in pixels.", GH_ParamAccess.item, 3840);
            pManager.AddIntegerParameter("Height", "Height", "Output image height in pixels.", GH_ParamAccess.item, 2160);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(), "Directory", "Dir", "Optional path specifying where to save the projected image.\r\n- If it ends with an image extension (e.g., '.png', '.jpg'), it is treated as the full output file path.\r\n- If it is a directory or empty, the image will be saved with a timestamped name in that directory or in a temporary folder.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the projection process at full resolution.", GH_ParamAccess.item, false);
            
            // Even though Panorama is optional, SolveInstance returns without setting any outputs
            // when it has no value.
            pManager[0].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(), "Image", "Img", "The path to the generated projected image.", GH_ParamAccess.item);
            pManager.AddTextParameter("Time", "Time", "Elapsed time generating a gnomonic projection.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Makes the context current before InitializeOpenGL because every GL call acts on the
        /// current context. Any failure is wrapped and rethrown with isInitialized still false, so
        /// the next solve tries again.
        /// </summary>
        internal void EnsureInitialized()
        {
            lock (initLock)
            {
                if (!isInitialized && glContext != null)
                {
                    try
                    {
                        glContext.MakeCurrent();
                        InitializeOpenGL();
                        isInitialized = true;
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"Error al inicializar OpenGL: {ex.Message}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Flow is read inputs, validate the path, clamp the FOV, redraw the preview if needed,
        /// render at full size if Run is set, then report the output path and elapsed time.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string imgPath = "";
            double fovDeg = 90.0;
            Vector3d cam = new Vector3d(0, 0, 0);
            double headingDeg = 0, pitchDeg = 0, rollDeg = 0;
            int w = 512, h = 512;
            string savePath = "";
            bool run = false;

            // Get inputs
            if (!DA.GetData(0, ref imgPath)) return;
            if (!DA.GetData(1, ref fovDeg)) return;
            if (!DA.GetData(2, ref cam)) return;
            if (!DA.GetData(3, ref w)) return;
            if (!DA.GetData(4, ref h)) return;
            // Directory is the only input allowed to be missing here; an empty value makes
            // RenderFullResolution write to the temp folder.
            if (!DA.GetData(5, ref savePath)) savePath = "";
            if (!DA.GetData(6, ref run)) return;

            // Validate input path
            if (string.IsNullOrEmpty(imgPath) || !File.Exists(imgPath))
            {
                DA.SetData(0, "");
                DA.SetData(1, 0.0);
                return;
            }

            headingDeg = cam.X;
            pitchDeg = cam.Y;
            rollDeg = cam.Z;
            // At 180° tan(fov/2) is infinite and the shader's focal length 1/tan becomes 0. At
            // 179.99° the half angle is 89.995°, tan is about 11459, and f is about 0.000087.
            if (fovDeg >= 180) fovDeg = 179.99;

            DateTime start = DateTime.Now;

            try
            {
                EnsureInitialized();
                // Each instance owns its own context, and creating or using another instance
                // leaves that one current, so this one is made current again before any drawing.
                glContext.MakeCurrent();

                // Update preview only if parameters changed
                bool shouldUpdatePreview = imgPath != lastImagePath || 
                                         Math.Abs(fovDeg - lastFov) > 0.001 ||
                                         Math.Abs(headingDeg - lastHeading) > 0.001 ||
                                         Math.Abs(pitchDeg - lastPitch) > 0.001 ||
                                         Math.Abs(rollDeg - lastRoll) > 0.001 ||
                                         previewNeedsUpdate;

                if (shouldUpdatePreview)
                {
                    UpdatePreview(imgPath, fovDeg, headingDeg, pitchDeg, rollDeg);
                    lastImagePath = imgPath;
                    lastFov = fovDeg;
                    lastHeading = headingDeg;
                    lastPitch = pitchDeg;
                    lastRoll = rollDeg;
                    previewNeedsUpdate = false;

                    // Solo refrescar
                    if (Attributes != null)
                        Attributes.ExpireLayout();
                }

                // Render full resolution if needed
                string resultPath = "";
                if (run)
                {
                    resultPath = RenderFullResolution(imgPath, fovDeg, headingDeg, pitchDeg, rollDeg, w, h, savePath);
                }

                GL.Flush();

                // The measured time includes GL setup, the preview and any full-resolution render
                // done in this solve.
                TimeSpan elapsed = DateTime.Now - start;
                string elapsedTime = $"Elapsed time: {elapsed.TotalSeconds:0.00} seconds";

                DA.SetData(0, resultPath);
                DA.SetData(1, elapsedTime);
            }
            catch (Exception ex)
            {
                // Any exception from setup, rendering or saving ends up here, and the Time output
                // receives a text message instead of a duration.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error al renderizar GPU: {ex.Message}");
                DA.SetData(0, "");
                DA.SetData(1, "Error in time calculation");
            }
        }

        /// <summary>
        /// The fragment shader casts a ray per pixel with focal length f = 1/tan(fov/2), with x in
        /// −1..1 and y scaled by aspect, so the FOV spans the image width. It rotates the ray by
        /// roll about z, pitch about x and heading about y, then maps longitude atan(x,z) and
        /// latitude asin(y) to equirectangular UV. For the centre pixel at zero angles the ray is
        /// (0,0,1), giving UV (0.5,0.5).
        /// </summary>
        private void InitializeOpenGL()
        {
            // Vertex shader
            string vertSrc = @"
            #version 430 core
            layout(location = 0) in vec2 aPos;
            out vec2 uv;
            void main() {
                uv = aPos * 0.5 + 0.5;
                gl_Position = vec4(aPos, 0.0, 1.0);
            }";

            // Fragment shader
            string fragSrc = @"
            #version 430 core
            in vec2 uv;
            out vec4 FragColor;
            uniform sampler2D equirect;
            uniform float fov;
            uniform float heading;
            uniform float pitch;
            uniform float roll;
            uniform float aspect;
            vec3 ApplyRotation(vec3 dir)
            {
                float cR = cos(roll); float sR = sin(roll);
                dir.xy = vec2(dir.x*cR - dir.y*sR, dir.x*sR + dir.y*cR);
                float cP = cos(-pitch); float sP = sin(-pitch);
                dir.yz = vec2(dir.y*cP - dir.z*sP, dir.y*sP + dir.z*cP);
                float cH = cos(-heading); float sH = sin(-heading);
                dir.xz = vec2(dir.x*cH - dir.z*sH, dir.x*sH + dir.z*cH);                
                return dir;
            }
            void main()
            {
                float f = 1.0 / tan(fov/2.0);
                vec3 dir = normalize(vec3((uv*2.0 - 1.0) * vec2(1.0, aspect), f));
                dir = ApplyRotation(dir);
                float theta = atan(dir.x, dir.z);
                float phi = asin(dir.y);
                vec2 equiUV = vec2((theta + 3.1415926)/6.2831853, 1.0 - (phi + 1.5707963)/3.1415926);
                FragColor = texture(equirect, equiUV);
            }";

            // Create shaders
            int vs = GL.CreateShader(OpenTK.Graphics.OpenGL4.ShaderType.VertexShader);
            // The vertex shader passes quad corners through unchanged and derives uv in 0..1; for
            // example, corner (-1,-1) becomes uv (0,0).
            GL.ShaderSource(vs, vertSrc);
            GL.CompileShader(vs);

            int fs = GL.CreateShader(OpenTK.Graphics.OpenGL4.ShaderType.FragmentShader);
            GL.ShaderSource(fs, fragSrc);
            GL.CompileShader(fs);

            // Create program
            shaderProgram = GL.CreateProgram();
            // Once the program is linked it keeps the compiled code, so the shader objects can be
            // deleted right afterwards.
            GL.AttachShader(shaderProgram, vs);
            GL.AttachShader(shaderProgram, fs);
            GL.LinkProgram(shaderProgram);
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);

            // VAO/VBO for quad
            float[] quadVerts = {
                -1f, -1f,
                 1f, -1f,
                 1f,  1f,
                -1f,  1f
            };

            // Four corners drawn as a triangle fan cover the whole viewport, so the fragment
            // shader runs exactly once per output pixel.
            vao = GL.GenVertexArray();
            vbo = GL.GenBuffer();
            GL.BindVertexArray(vao);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, sizeof(float) * quadVerts.Length, quadVerts, BufferUsageHint.StaticDraw);
            // Attribute 0 takes two floats per vertex with an 8-byte stride, matching aPos at
            // location 0 in the vertex shader.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, sizeof(float) * 2, 0);
            GL.EnableVertexAttribArray(0);

            // Create textures and FBO
            fbo = GL.GenFramebuffer();
            // Only names are generated here; each texture gets its storage later, at the size the
            // preview or full render needs.
            previewTexture = GL.GenTexture();
            outputTexture = GL.GenTexture();
        }

        /// <summary>
        /// Returns without touching the preview if the texture cannot be loaded. The caller still
        /// records the parameters, so the load is retried only after an input changes.
        /// </summary>
        private void UpdatePreview(string imgPath, double fovDeg, double headingDeg, double pitchDeg, double rollDeg)
        {
            CustomGnomonicTextureCache.CachedTexture cachedTexture = textureCache.GetTexture(imgPath);
            if (cachedTexture == null) return;

            // Prepare preview texture
            GL.BindTexture(TextureTarget.Texture2D, previewTexture);
            // Allocates empty 180×180 RGBA storage each call, since IntPtr.Zero uploads no pixel
            // data.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, 180, 180, 0, OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);

            // Render
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, previewTexture, 0);
            // The viewport must match the attached texture because RenderGnomonicToFramebuffer
            // reads the aspect from it; 180×180 gives an aspect of 1.
            GL.Viewport(0, 0, 180, 180);

            RenderGnomonicToFramebuffer(cachedTexture.TextureId, fovDeg, headingDeg, pitchDeg, rollDeg);

            // Read pixels
            if (previewBitmap != null) previewBitmap.Dispose();
            previewBitmap = new Bitmap(180, 180, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            BitmapData data = previewBitmap.LockBits(
                new Rectangle(0, 0, 180, 180),
                ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // BGRA bytes match the B,G,R,A memory order of Format32bppArgb. A 180-pixel row is 720
            // bytes, a multiple of 4, so GL's packed rows line up with the bitmap stride.
            GL.ReadPixels(0, 0, 180, 180, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            previewBitmap.UnlockBits(data);
            // GL returns rows bottom-up, so a vertical flip puts the first row at the top as the
            // bitmap expects.
            previewBitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);

            // Rebinding framebuffer 0 restores the default target after drawing offscreen.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.Flush();
        }

        /// <summary>
        /// Same pipeline as the preview but at w×h. It returns an empty path if the texture cannot
        /// be loaded, and otherwise the path it wrote.
        /// </summary>
        internal string RenderFullResolution(string imgPath, double fovDeg, double headingDeg, double pitchDeg, double rollDeg, int w, int h, string savePath)
        {
            CustomGnomonicTextureCache.CachedTexture cachedTexture = textureCache.GetTexture(imgPath);
            if (cachedTexture == null) return "";

            // Prepare output texture
            GL.BindTexture(TextureTarget.Texture2D, outputTexture);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, w, h, 0, OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);

            // Render
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, outputTexture, 0);
            GL.Viewport(0, 0, w, h);

            RenderGnomonicToFramebuffer(cachedTexture.TextureId, fovDeg, headingDeg, pitchDeg, rollDeg);

            // Read pixels and save
            Bitmap img = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            BitmapData data = img.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The row size is w×4 bytes, always a multiple of 4, so GL's rows fit the 32-bit
            // bitmap's stride for any width.
            GL.ReadPixels(0, 0, w, h, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            img.UnlockBits(data);
            img.RotateFlip(RotateFlipType.RotateNoneFlipY);

            // Generate unique filename
            string finalPath;
            // Empty savePath means the temp folder; an existing directory means a generated name
            // inside it; anything else is a file path. For example, "out\view" gains ".png" and
            // becomes "out\view_<id>.png". The file is PNG-encoded whatever extension it carries.
            if (string.IsNullOrEmpty(savePath))
            {
                // The "N" format gives 32 hex digits with no hyphens, of which the first 8 are
                // kept; the timestamp has a resolution of one second.
                string uniqueId = instanceId.ToString("N").Substring(0, 8);
                finalPath = Path.Combine(Path.GetTempPath(), $"gnomonic_{uniqueId}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            }
            else if (Directory.Exists(savePath))
            {
                string uniqueId = instanceId.ToString("N").Substring(0, 8);
                finalPath = Path.Combine(savePath, $"gnomonic_{uniqueId}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            }
            else
            {
                finalPath = savePath;
                if (!Path.HasExtension(finalPath))
                    finalPath += ".png";
                
                // Make filename unique by adding instance ID
                string directory = Path.GetDirectoryName(finalPath);
                string fileName = Path.GetFileNameWithoutExtension(finalPath);
                string extension = Path.GetExtension(finalPath);
                string uniqueId = instanceId.ToString("N").Substring(0, 8);
                finalPath = Path.Combine(directory, $"{fileName}_{uniqueId}{extension}");
            }

            // Ensure directory exists
            string directoryPath = Path.GetDirectoryName(finalPath);
            // Creates any missing folders; the directory part is empty when finalPath is a bare
            // file name.
            if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            img.Save(finalPath, System.Drawing.Imaging.ImageFormat.Png);
            img.Dispose();

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.Flush();

            return finalPath;
        }

        /// <summary>
        /// Converts the angles to radians, binds the panorama to unit 0 and draws the quad into the
        /// currently bound framebuffer. Aspect is height/width of the current viewport; for
        /// 3840×2160 it is 0.5625. GL.Finish blocks until drawing completes so the caller's
        /// ReadPixels sees the result.
        /// </summary>
        private void RenderGnomonicToFramebuffer(int textureId, double fovDeg, double headingDeg, double pitchDeg, double rollDeg)
        {
            GL.UseProgram(shaderProgram);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, textureId);
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "equirect"), 0);
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "fov"), (float)(fovDeg * Math.PI / 180.0));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "heading"), (float)(headingDeg * Math.PI / 180.0));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "pitch"), (float)(pitchDeg * Math.PI / 180.0));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "roll"), (float)(rollDeg * Math.PI / 180.0));
            int[] viewport = new int[4];
            GL.GetInteger(GetPName.Viewport, viewport);
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "aspect"), (float)viewport[3] / viewport[2]);
            GL.BindVertexArray(vao);
            GL.DrawArrays(PrimitiveType.TriangleFan, 0, 4);
            GL.Finish();
        }

        /// <summary>
        /// Null until the first preview is drawn. The returned bitmap is disposed at the next
        /// preview update, so callers should not keep it.
        /// </summary>
        public Bitmap GetPreviewBitmap()
        {
            return previewBitmap;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
        }

        public override void CreateAttributes()
        {
            m_attributes = new CustomGnomonicAttributes(this);
        }

        /// <summary>
        /// Runs at garbage collection if the component was not already cleaned up.
        /// </summary>
        ~CustomGnomonic()
        {
            DisposeResources();
        }

        /// <summary>
        /// GL objects are deleted only after initialization, with the context made current first,
        /// and each name is zeroed so repeated calls skip it. Exceptions are swallowed, so a
        /// failure partway through leaves the later steps undone. Afterwards glContext is null and
        /// the component cannot render again.
        /// </summary>
        public void DisposeResources()
        {
            try
            {
                if (isInitialized && glContext != null)
                {
                    glContext.MakeCurrent();
                    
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
                    if (fbo != 0)
                    {
                        GL.DeleteFramebuffer(fbo);
                        fbo = 0;
                    }
                    if (previewTexture != 0)
                    {
                        GL.DeleteTexture(previewTexture);
                        previewTexture = 0;
                    }
                    if (outputTexture != 0)
                    {
                        GL.DeleteTexture(outputTexture);
                        outputTexture = 0;
                    }

                    // Cached textures belong to this context, so they are deleted while it is
                    // still current.
                    if (textureCache != null)
                    {
                        textureCache.ClearCache();
                    }

                    GL.Flush();
                    GL.Finish();
                }
                
                if (previewBitmap != null)
                {
                    previewBitmap.Dispose();
                    previewBitmap = null;
                }
                
                if (glContext != null)
                {
                    glContext.Dispose();
                    glContext = null;
                }
                
                isInitialized = false;
            }
            catch (Exception)
            {
                // Silenciar errores de cleanup
            }
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.CustomGnomonic;
        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("727da5a2-8462-4ce2-86ca-a001c73a20d1");
    }
}
