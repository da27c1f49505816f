/*
 * Turns an equirectangular panorama into a tiny-planet image on the GPU and shows a small preview
 * inside the component on the Grasshopper canvas, with an optional full-size PNG written to disk.
 * SolveInstance reads the inputs and calls EnsureInitialized, which builds the shader program,
 * quad and framebuffer once per instance. It then re-renders the 180 by 180 preview only when the
 * image or camera values change, and renders at full size only when Run is true. Both renders bind
 * a texture from the instance's cache, draw the full-screen quad into the shared framebuffer
 * through RenderTinyPlanetToFramebuffer, and read the pixels back into a Bitmap.
 * StreetDataInsightTPAttributes reserves room for the preview and paints the bitmap that
 * GetPreviewBitmap hands out. All GL handles belong to this instance's own context, so that
 * context is made current before GL work and before the handles are deleted on dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using OpenTK.Graphics.OpenGL4;
using StreetDataInsight.Properties;
using Grasshopper.Kernel.Attributes;
using Rhino.Geometry;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component that owns one OpenGL context plus the GL objects created in it, and
    /// keeps the last preview bitmap for the canvas to paint.
    /// </summary>
    public class TinyPlanet : GH_Component, IDisposable
    {
        // Instance-specific OpenGL context
        private DedicatedOpenGLContext glContext;
        /// <summary>
        /// Random per instance; passed to the context constructor and used (first 8 hex digits) as
        /// a suffix in saved file names.
        /// </summary>
        private readonly Guid instanceId;
        private int shaderProgram;
        /// <summary>
        /// Vertex array and buffer holding the four corners of the full-screen quad, created once
        /// in InitializeOpenGL.
        /// </summary>
        private int vao, vbo;
        /// <summary>
        /// One framebuffer shared by preview and full renders; each render attaches its own target
        /// texture before drawing.
        /// </summary>
        private int fbo;
        /// <summary>
        /// Texture handles are generated at init but get storage only when a render calls
        /// TexImage2D with its size.
        /// </summary>
        private int previewTexture;
        private int outputTexture;
        /// <summary>
        /// Replaced on each preview update, and the old one is disposed first; it stays null until
        /// the first preview succeeds, and the attributes draw placeholder text while it is null.
        /// </summary>
        private Bitmap previewBitmap;
        private InstanceTextureCache textureCache; // Instance-specific texture cache
        /// <summary>
        /// Set only after InitializeOpenGL finishes, so a failed init is tried again on the next
        /// solve.
        /// </summary>
        private bool isInitialized = false;
        private bool isDisposed = false;
        /// <summary>
        /// Guards EnsureInitialized so that two callers cannot both compile the shaders and create
        /// the buffers.
        /// </summary>
        private readonly object initLock = new object();
        private string lastImagePath = "";
        /// <summary>
        /// Sentinel values that no real zoom or angle input is likely to equal, so the first solve
        /// always renders a preview.
        /// </summary>
        private double lastZoom = -1;
        private double lastHeading = -999;
        private double lastPitch = -999;
        private double lastRoll = -999;
        /// <summary>
        /// Also true at construction, which forces the first preview even if the inputs happened to
        /// match the sentinels.
        /// </summary>
        private bool previewNeedsUpdate = true;

        /// <summary>
        /// The context is created in the constructor inside a try whose catch is empty, so
        /// glContext stays null if creation throws.
        /// </summary>
        public TinyPlanet()
          : base("Projection | Tiny Planet",
            "Tiny Planet",
            "Converts panoramic images into Tiny Planet projections.",
            "StreetDataInsight", "06 | Projection")
        {
            // Generate unique instance ID
            instanceId = Guid.NewGuid();
            
            // Initialize instance-specific texture cache
            textureCache = new InstanceTextureCache();
            
            // Create dedicated OpenGL context for this instance
            try
            {
                glContext = new DedicatedOpenGLContext(instanceId);
                
            }
            catch (Exception)
            {

            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 is a file path to the panorama and is optional; the Run flag at input 6
            // decides whether the full-size image is written.
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(),
                "Panorama", "Pano", "Path to the input equirectangular image.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Zoom", "Zoom", "Zoom level.", GH_ParamAccess.item, 3.0);
            // The vector packs three angles in degrees: X is heading, Y is pitch, Z is roll;
            // RenderTinyPlanetToFramebuffer converts them to radians.
            pManager.AddVectorParameter("Camera", "Camera", "Vector3d where X = Heading, Y = Pitch, Z = Roll (in degrees).", GH_ParamAccess.item, new Rhino.Geometry.Vector3d(0, 0, 0));
            // Width and height set only the full-size output; the preview is always 180 by 180.
            pManager.AddIntegerParameter("Width", "Width", "Output image width in pixels.", GH_ParamAccess.item, 800);
            pManager.AddIntegerParameter("Height", "Height", "Output image height in pixels.", GH_ParamAccess.item, 800);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(),
                "Directory", "Dir", "Optional path for saving the projected image.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Trigger projection at full resolution.", GH_ParamAccess.item, false);
            pManager[0].Optional = true;
            // The Directory input is used as an output file path: RenderFullResolution adds an
            // extension if it has none and inserts the instance id before the extension.
            pManager[5].Optional = true; // Make directory optional
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(),
                "Image", "Img", "Path to the generated projected image.", GH_ParamAccess.item);
            // Time is text such as "0.42 seconds", or "Error" when the GPU work throws.
            pManager.AddTextParameter("Time", "Time", "Processing time in seconds.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Compiles the shaders and creates the GL objects once, with the dedicated context
        /// current; any failure comes back wrapped in InvalidOperationException, which
        /// SolveInstance turns into an error message.
        /// </summary>
        private void EnsureInitialized()
        {
            lock (initLock)
            {
                if (!isInitialized)
                {
                    try
                    {                              
                        // Make the dedicated context current and initialize OpenGL
                        glContext.MakeCurrent();
                        InitializeOpenGL();
                        isInitialized = true;
                       
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Failed to initialize OpenGL: " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole pipeline for one solve: read inputs, validate, update the preview if
        /// needed, optionally render and save at full size, then report the elapsed time.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Get inputs
            string imgPath = "";
            double zoom = 3.0;
            Rhino.Geometry.Vector3d cameraVec = new Rhino.Geometry.Vector3d(0, 0, 0);
            int width = 800, height = 800;
            string outputDirectory = "";
            bool runFull = false;
            
            // Get all inputs - if any fail, abort the solution
            if (!DA.GetData(0, ref imgPath)) return;
            if (!DA.GetData(1, ref zoom)) return;
            if (!DA.GetData(2, ref cameraVec)) return;
            if (!DA.GetData(3, ref width)) return;
            if (!DA.GetData(4, ref height)) return;
            DA.GetData(5, ref outputDirectory); // Optional parameter
            if (!DA.GetData(6, ref runFull)) return;

            // Check for missing panorama and output blank if not available
            if (string.IsNullOrEmpty(imgPath) || !File.Exists(imgPath))
            {
                DA.SetData(0, "");
                DA.SetData(1, "0.00 seconds");
                return;
            }

            double headingDeg = cameraVec.X;
            double pitchDeg = cameraVec.Y;
            double rollDeg = cameraVec.Z;

            // Clamp zoom value
            if (zoom <= 0) zoom = 0.1;
            if (zoom > 20.0) zoom = 20.0;

            // The timing covers init, preview and full render together, measured with wall-clock
            // time.
            DateTime start = DateTime.Now;

            try
            {
                // Always ensure initialized with proper context before any OpenGL calls
                EnsureInitialized();
                
                // Make sure OpenGL context is still current
                glContext.MakeCurrent();

                // Update preview if needed
                if (imgPath != lastImagePath || Math.Abs(zoom - lastZoom) > 0.001 ||
                    Math.Abs(headingDeg - lastHeading) > 0.001 || Math.Abs(pitchDeg - lastPitch) > 0.001 ||
                    Math.Abs(rollDeg - lastRoll) > 0.001 || previewNeedsUpdate)
                {
                    UpdatePreview(imgPath, zoom, headingDeg, pitchDeg, rollDeg);
                    lastImagePath = imgPath;
                    lastZoom = zoom;
                    lastHeading = headingDeg;
                    lastPitch = pitchDeg;
                    lastRoll = rollDeg;
                    previewNeedsUpdate = false;

                    // The layout is expired so that the canvas redraws the component with the new
                    // preview bitmap.
                    if (Attributes != null)
                        Attributes.ExpireLayout();
                }

                // Render full version if requested
                string savedFile = "";
                if (runFull)
                {
                    // The full-size render happens on every solve while Run is true, even when
                    // nothing else changed; savedFile stays empty when Run is false.
                    savedFile = RenderFullResolution(imgPath, zoom, headingDeg, pitchDeg, rollDeg, width, height, outputDirectory);
                }

                // Final flush
                GL.Flush();

                TimeSpan final_time = DateTime.Now - start;
                string time_stamp = $"{final_time.TotalSeconds:0.00} seconds";

                DA.SetData(0, savedFile);
                DA.SetData(1, time_stamp);
            }
            catch (Exception ex)
            {
                // Errors from init, shader compilation, the texture cache or file I/O all land
                // here and are shown on the component.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "GPU Error: " + ex.Message);
                DA.SetData(0, "");
                DA.SetData(1, "Error");
            }
        }

        /// <summary>
        /// Builds the shader program and the static GL objects. The vertex shader maps quad corners
        /// from -1..1 to uv 0..1. The fragment shader re-centres uv to -1..1, scales x by aspect,
        /// divides by the zoom uniform, and reads each pixel's polar angle and radius r. It maps r
        /// to a latitude with phi = 2*atan(r) - PI/2, applies the roll, heading and pitch rotations
        /// in that order, then converts the direction back to equirectangular u (wrapped with mod)
        /// and v (clamped to 0.001..0.999 to stay off the texture's top and bottom edges).
        /// </summary>
        private void InitializeOpenGL()
        {
            // Vertex shader - simple quad vertices
            string vertexShader = @"
#version 430 core
layout(location = 0) in vec2 aPos;
out vec2 uv;
void main() {
    uv = aPos * 0.5 + 0.5;
    gl_Position = vec4(aPos, 0.0, 1.0);
}";

            // Fragment shader - inverse stereographic projection with rotations
            string fragmentShader = @"
#version 430 core
in vec2 uv;
out vec4 FragColor;
uniform sampler2D panorama;
uniform float pitch;
uniform float yaw;
uniform float roll;
uniform float zoom;
uniform float aspectRatio;
const float PI = 3.141592653589793;
void main()
{
    vec2 fragUV = uv * 2.0 - 1.0;
    fragUV.x *= aspectRatio;
    fragUV /= zoom;
    float theta = atan(fragUV.y, fragUV.x);
    float r = length(fragUV);
    float phi = 2.0 * atan(r) - PI / 2.0;
    
    float x = cos(phi) * cos(theta);
    float y = cos(phi) * sin(theta);
    float z = sin(phi);
    
    float cosRoll = cos(roll - PI / 2.0);
    float sinRoll = sin(roll - PI / 2.0);
    float xRot = x * cosRoll - y * sinRoll;
    float yRot = x * sinRoll + y * cosRoll;
    float zRot = z;
    
    float cosPitch = cos(yaw + PI);
    float sinPitch = sin(yaw + PI * 2.0);
    float xPitch = xRot;
    float yPitch = yRot * cosPitch - zRot * sinPitch;
    float zPitch = yRot * sinPitch + zRot * cosPitch;
    
    float cosYaw = cos(pitch + PI / 2.0);
    float sinYaw = sin(pitch + PI / 2.0);
    float xFinal = xPitch * cosYaw + zPitch * sinYaw;
    float yFinal = yPitch;
    float zFinal = -xPitch * sinYaw + zPitch * cosYaw;
    
    float thetaFinal = atan(yFinal, xFinal);
    float phiFinal = asin(clamp(zFinal, -1.0, 1.0));
    float u = mod((thetaFinal + PI) / (2.0 * PI), 1.0);
    float v = clamp((phiFinal + PI / 2.0) / PI, 0.001, 0.999);
    vec3 color = texture(panorama, vec2(u, v)).rgb;
    FragColor = vec4(color, 1.0);
}";

            // Compile vertex shader
            int vs = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(vs, vertexShader);
            GL.CompileShader(vs);
            // CheckShaderCompilation throws with the GL info log, so shader source errors come out
            // in the component's error message.
            CheckShaderCompilation(vs, "Vertex");

            // Compile fragment shader
            int fs = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(fs, fragmentShader);
            GL.CompileShader(fs);
            CheckShaderCompilation(fs, "Fragment");

            // Link shader program
            shaderProgram = GL.CreateProgram();
            GL.AttachShader(shaderProgram, vs);
            GL.AttachShader(shaderProgram, fs);
            GL.LinkProgram(shaderProgram);
            CheckProgramLinking(shaderProgram);

            // Clean up shaders
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);

            // Create quad vertices
            float[] quadVertices = {
                -1f, -1f,
                 1f, -1f,
                 1f,  1f,
                -1f,  1f
            };

            // Create VAO and VBO
            vao = GL.GenVertexArray();
            vbo = GL.GenBuffer();

            GL.BindVertexArray(vao);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, sizeof(float) * quadVertices.Length,
                         quadVertices, BufferUsageHint.StaticDraw);

            // Define vertex attributes
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
            GL.EnableVertexAttribArray(0);

            // Create framebuffer and textures
            fbo = GL.GenFramebuffer();
            previewTexture = GL.GenTexture();
            outputTexture = GL.GenTexture();
            
            // Ensure all GL commands are flushed
            GL.Flush();
        }

        /// <summary>
        /// Reads the compile status for a shader and throws an exception with its info log when
        /// status is 0.
        /// </summary>
        private void CheckShaderCompilation(int shader, string type)
        {
            int success;
            GL.GetShader(shader, ShaderParameter.CompileStatus, out success);
            if (success == 0)
            {
                string infoLog = GL.GetShaderInfoLog(shader);
                throw new Exception(type + " Shader Error: " + infoLog);
            }
        }

        /// <summary>
        /// Same check for program linking; a link failure also aborts EnsureInitialized.
        /// </summary>
        private void CheckProgramLinking(int program)
        {
            int success;
            GL.GetProgram(program, GetProgramParameterName.LinkStatus, out success);
            if (success == 0)
            {
                string infoLog = GL.GetProgramInfoLog(program);
                throw new Exception("Program Link Error: " + infoLog);
            }
        }

        /// <summary>
        /// Renders the current view into the 180 by 180 preview texture and copies it into
        /// previewBitmap. It returns early when the cache yields no texture, and then keeps the old
        /// bitmap.
        /// </summary>
        private void UpdatePreview(string imgPath, double zoom, double headingDeg, double pitchDeg, double rollDeg)
        {
            // Get texture from instance-specific cache
            var cachedTexture = textureCache.GetTexture(imgPath, glContext);
            if (cachedTexture == null) return;

            // Ensure context is still current
            glContext.MakeCurrent();

            // Create preview texture
            GL.BindTexture(TextureTarget.Texture2D, previewTexture);
            // Storage is (re)allocated at 180x180 on each call with null data, because the
            // framebuffer is about to overwrite every pixel.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, 180, 180, 0,
                         OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);

            // Bind framebuffer and texture for rendering
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                                   TextureTarget.Texture2D, previewTexture, 0);
            // The viewport must match the attached texture size, or the quad would cover only part
            // of the texture or overflow it.
            GL.Viewport(0, 0, 180, 180);

            // Render preview
            RenderTinyPlanetToFramebuffer(cachedTexture.TextureId, zoom, headingDeg, pitchDeg, rollDeg, 1.0f);

            // Convert to System.Drawing.Bitmap for UI display
            if (previewBitmap != null) previewBitmap.Dispose();
            previewBitmap = new Bitmap(180, 180, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            
            // A 32bppArgb bitmap stores each pixel as B,G,R,A bytes in memory, which matches the
            // BGRA readback; each 180-pixel row is 720 bytes, a multiple of 4, so rows line up
            // with GL's default pack alignment.
            BitmapData data = previewBitmap.LockBits(new Rectangle(0, 0, 180, 180),
                ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.ReadPixels(0, 0, 180, 180, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, OpenTK.Graphics.OpenGL4.PixelType.UnsignedByte, data.Scan0);
            previewBitmap.UnlockBits(data);
            
            // Convert from bottom-up to top-down
            previewBitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
            
            // Unbinding returns rendering to the default framebuffer so that later GL work does
            // not draw into the preview texture.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            // Final flush
            GL.Flush();
        }

        /// <summary>
        /// Same render as the preview but at w by h into outputTexture, then saves a PNG and
        /// returns its path; it returns an empty string when the cache gives no texture.
        /// </summary>
        private string RenderFullResolution(string imgPath, double zoom, double headingDeg, double pitchDeg, double rollDeg, int w, int h, string savePath)
        {
            // Get texture from instance-specific cache
            var cachedTexture = textureCache.GetTexture(imgPath, glContext);
            if (cachedTexture == null) return "";

            // Ensure context is still current
            glContext.MakeCurrent();

            // Create full resolution output texture
            GL.BindTexture(TextureTarget.Texture2D, outputTexture);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, w, h, 0,
                         OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            
            // Bind framebuffer and texture for rendering
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                                   TextureTarget.Texture2D, outputTexture, 0);
            GL.Viewport(0, 0, w, h);

            // Render high resolution
            RenderTinyPlanetToFramebuffer(cachedTexture.TextureId, zoom, headingDeg, pitchDeg, rollDeg, (float)w / h);

            // Read output and save
            Bitmap output = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            BitmapData data = output.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The readback covers the whole w by h area straight into the bitmap's locked memory,
            // the same way as the preview.
            GL.ReadPixels(0, 0, w, h, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, OpenTK.Graphics.OpenGL4.PixelType.UnsignedByte, data.Scan0);
            output.UnlockBits(data);
            
            // Convert from bottom-up to top-down
            output.RotateFlip(RotateFlipType.RotateNoneFlipY);
            
            // Handle output path
            string outputFile;
            if (string.IsNullOrEmpty(savePath))
            {
                // Use default temp directory with instance-specific name
                string fileId = instanceId.ToString("N").Substring(0, 8);
                outputFile = Path.Combine(Path.GetTempPath(), $"tinyplanet_{fileId}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            }
            else
            {
                // Add instance ID to prevent conflicts in parallel processing
                outputFile = savePath;
                // For example a path ending in planet becomes planet.png, then planet_<id>.png
                // after the id is inserted below.
                if (!Path.HasExtension(outputFile))
                    outputFile += ".png";
                
                // Insert instance ID before extension
                string directory = Path.GetDirectoryName(outputFile);
                string filename = Path.GetFileNameWithoutExtension(outputFile);
                string extension = Path.GetExtension(outputFile);
                string fileId = instanceId.ToString("N").Substring(0, 8);
                outputFile = Path.Combine(directory, $"{filename}_{fileId}{extension}");
            }
            
            string outputDir = Path.GetDirectoryName(outputFile);
            // A missing parent folder is created so that Save does not fail on a new directory.
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            output.Save(outputFile, ImageFormat.Png);
            output.Dispose();
            
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            // Final flush
            GL.Flush();

            return outputFile;
        }

        /// <summary>
        /// Shared draw step. It binds the program and the panorama on texture unit 0, converts the
        /// angles from degrees to radians, and sends 1/zoom as the zoom uniform. The shader divides
        /// by that uniform, so the screen coordinates are multiplied by zoom: with zoom 3 a pixel
        /// at the right edge gets r = 3 and phi = 2*atan(3) - PI/2 ≈ 0.93 rad.
        /// </summary>
        private void RenderTinyPlanetToFramebuffer(int textureId, double zoom, double headingDeg, double pitchDeg, double rollDeg, float aspectRatio)
        {
            // Use the shader and set uniforms
            GL.UseProgram(shaderProgram);

            // Bind texture
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, textureId);
            // The sampler uniform is set to 0 to match the TextureUnit.Texture0 activated above.
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "panorama"), 0);

            // Set uniforms
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "pitch"), (float)(pitchDeg * Math.PI / 180.0));
            // Heading feeds the uniform named yaw and pitch feeds the uniform named pitch; the
            // shader's rotation blocks use them under those names.
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "yaw"), (float)(headingDeg * Math.PI / 180.0));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "roll"), (float)(rollDeg * Math.PI / 180.0));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "zoom"), (float)(1 / zoom));
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "aspectRatio"), aspectRatio);

            // Draw
            GL.BindVertexArray(vao);
            // The four quad vertices are drawn as a triangle fan, covering the whole viewport.
            GL.DrawArrays(PrimitiveType.TriangleFan, 0, 4);

            // Insure all GL commands are finished
            GL.Finish();
        }

        /// <summary>
        /// Returns the live bitmap rather than a copy; the next preview update disposes it and
        /// replaces it.
        /// </summary>
        public Bitmap GetPreviewBitmap()
        {
            return previewBitmap;
        }

        /// <summary>
        /// Custom attributes give the component the preview area and drawing code defined below.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new StreetDataInsightTPAttributes(this);
        }

        public override bool IsPreviewCapable => true;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern: GL and managed resources are released only when disposing is
        /// true; the finalizer path only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed) return;

            if (disposing)
            {
                DisposeResources();
            }

            isDisposed = true;
        }

        ~TinyPlanet() 
        { 
            Dispose(false);
        }

        /// <summary>
        /// Deletes each GL handle that is non-zero with this instance's context current, then
        /// clears the texture cache, the preview bitmap and finally the context itself, which goes
        /// last because the deletions need it current. Any exception is swallowed, so disposal
        /// never throws.
        /// </summary>
        private void DisposeResources()
        {
            try
            {
                // GL deletions run only if init succeeded; otherwise there are no program or
                // buffers to remove.
                if (isInitialized && glContext != null)
                {
                    // Make sure our context is current before disposing OpenGL resources
                    glContext.MakeCurrent();
                    
                    // Dispose OpenGL resources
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
                    
                    // Clear this instance's texture cache
                    if (textureCache != null)
                    {
                        // The context is passed so that the cache can delete its textures in the
                        // context that created them.
                        textureCache.ClearCache(glContext);
                    }

                    // Final cleanup
                    GL.Flush();
                    GL.Finish();
                }

                // Dispose managed resources
                if (previewBitmap != null)
                {
                    previewBitmap.Dispose();
                    previewBitmap = null;
                }

                // Dispose the OpenGL context
                if (glContext != null)
                {
                    glContext.Dispose();
                    glContext = null;
                }

                // Resetting the flag means a later EnsureInitialized would try to rebuild,
                // although glContext is null by then.
                isInitialized = false;
            }
            catch (Exception)
            {
                // Cleanup errors are ignored
            }
        }
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Resources.TinyPlanet;
        public override Guid ComponentGuid => new Guid("A58EE327-7842-4075-8F55-78F4F29F103C");
    }
    /// <summary>
    /// Canvas attributes that give the component a fixed 180 by 180 body, with parameters laid out
    /// on either side, and that paint the preview bitmap into it.
    /// </summary>
    public class StreetDataInsightTPAttributes : GH_ComponentAttributes
    {
        public StreetDataInsightTPAttributes(TinyPlanet owner) : base(owner) { }

        protected override void Layout()
        {
            // Pivot is rounded to whole units so that the preview rectangle and the bitmap line up
            // with pixels.
            Pivot = GH_Convert.ToPoint(Pivot);
            m_innerBounds = new RectangleF(
                Pivot.X,
                Pivot.Y,
                180,
                180 // preview area is always 180 x 180 units
            );

            // Inputs and outputs are laid out against the inner box, and Bounds is then grown to
            // include them.
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);  
        }

        /// <summary>
        /// Draws the standard component first, then the preview on top, fading it out as the canvas
        /// zooms away.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Only render the preview in this channel
            if (channel != GH_CanvasChannel.Objects)
            {
                base.Render(canvas, graphics, channel);
                return;
            }

            // First render the normal component (input/output connections, component shape)
            base.Render(canvas, graphics, channel);

            // Get preview area
            Rectangle previewRect = GH_Convert.ToRectangle(m_innerBounds);

            // Only render preview if canvas is zoomed in enough
            if (GH_Canvas.ZoomFadeLow > 0)
            {
                // Fill white background within the component area
                Rectangle interiorRect = previewRect;
                // A 3-unit inset on each side leaves a 174 by 174 interior, so the outline is not
                // painted over.
                interiorRect.Inflate(-3, -3);
                graphics.FillRectangle(Brushes.White, interiorRect);

                // Get preview bitmap from component
                var tpComponent = Owner as TinyPlanet;
                var previewBitmap = tpComponent?.GetPreviewBitmap();

                if (previewBitmap != null)
                {
                    graphics.DrawImage(previewBitmap, interiorRect);
                }
                else
                {
                    System.Drawing.Point middlePoint = new System.Drawing.Point(interiorRect.Left + (interiorRect.Width / 2), interiorRect.Top + (interiorRect.Height / 2));
                    // At exactly 100% zoom the label moves down by one unit before drawing; at any
                    // other zoom it is centred as is.
                    if (canvas.Viewport.Zoom == 1.0f)
                    {
                        middlePoint.Offset(0, 1);
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, middlePoint);
                    }
                    else
                    {
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, middlePoint);
                    }
                }

                // Draw drop shadow behind preview box
                GH_GraphicsUtil.ShadowRectangle(graphics, previewRect, 10, 50);
            }

            // Fade overlay
            if (GH_Canvas.ZoomFadeLow < 255)
            {
                var fadeBrush = new SolidBrush(Color.FromArgb(255 - GH_Canvas.ZoomFadeLow, Color.White));
                graphics.FillRectangle(fadeBrush, previewRect);
                fadeBrush.Dispose();
            }

            // Draw black outline of the preview rectangle
            graphics.DrawRectangle(Pens.Black, previewRect);
        }
    }
}
