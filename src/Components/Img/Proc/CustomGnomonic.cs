/*
 * Renders gnomonic (rectilinear) views of an equirectangular panorama on the GPU inside a
 * Grasshopper component. InstanceTextureCache uploads each source image as an OpenGL texture and
 * reuses it until the file's write time moves past the recorded one. DedicatedOpenGLContext owns a
 * hidden OpenGL 4.3 context per component and switches to it under a lock. CustomGnomonic ties
 * them together. On each solve it makes its context current and builds the shader, quad and
 * framebuffer on first use. It re-renders a 180x180 preview bitmap when the path, FOV or any angle
 * changes, and renders and saves a PNG at the requested size only when Run is true. Every GL call
 * assumes the component's context is current, so MakeCurrent must come first.
 */
#region Libraries

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using GL = OpenTK.Graphics.OpenGL4.GL;
using GL4 = OpenTK.Graphics.OpenGL4;
using StreetDataInsight.Properties;



#endregion


namespace ProyeccionGnomonica
{
    /*
     * Cache de Texturas por Instancia
     * ===============================
     * Busca la imagen en cache antes de cargar desde disco.
     * Evita recargas innecesarias de imágenes mantenidas en memoria.
     */
    public class InstanceTextureCache
    {
        /// <summary>
        /// Keyed by the exact path string, so two spellings of the same file get separate entries.
        /// Each value owns one GL texture name, which is deleted in the current context before its
        /// entry is dropped.
        /// </summary>
        private Dictionary<string, CachedTexture> cache = new Dictionary<string, CachedTexture>();
        
        /// <summary>
        /// Record of one uploaded texture: its GL name, the file's write time when it was read, and
        /// the pixel size of the source bitmap.
        /// </summary>
        public class CachedTexture
        {
            public int TextureId { get; set; }
            /// <summary>
            /// Holds the file's write time at load, not the upload time. GetTexture compares it
            /// with the file's current write time to decide whether to reuse the texture.
            /// </summary>
            public DateTime LastModified { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
        
        /// <summary>
        /// Returns the cached texture for the path, uploading it again when the file on disk is
        /// newer than the cached copy. Returns null for an empty path, a missing file, or any
        /// exception while loading or uploading. Needs a current GL context, since it creates,
        /// binds and deletes textures.
        /// </summary>
        public CachedTexture GetTexture(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return null;
                
            DateTime fileModified = File.GetLastWriteTime(imagePath);
            
            // Reuse rule: an entry wins while its recorded write time is at or after the file's.
            // An edited file has a later time, so its old texture is deleted and the image is
            // loaded again below.
            if (cache.ContainsKey(imagePath))
            {
                var cached = cache[imagePath];
                if (cached.LastModified >= fileModified)
                {
                    return cached; // Usar cache
                }
                else
                {
                    // Liberar textura antigua
                    GL.DeleteTexture(cached.TextureId);
                    cache.Remove(imagePath);
                }
            }
            
            // Cargar nueva textura
            try
            {
                Bitmap src = new Bitmap(imagePath);
                int textureId = GL.GenTexture();
                
                GL.BindTexture(TextureTarget.Texture2D, textureId);
                
                // Locking as 32bpp ARGB gives a fixed layout whatever the file's own format. In
                // memory those pixels lie as B, G, R, A bytes, which is why the upload below
                // declares Bgra.
                BitmapData srcData = src.LockBits(
                    new Rectangle(0, 0, src.Width, src.Height),
                    ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb
                );
                
                // Uploads level 0 only, with no mipmaps, so the filters below must avoid mipmap
                // modes. The bitmap's top row becomes the texture's first row at v = 0. The
                // shader's 1 - v maps straight up (phi = pi/2) to v = 0, the top of the panorama.
                GL.TexImage2D(
                    TextureTarget.Texture2D,
                    0,
                    PixelInternalFormat.Rgba,
                    src.Width,
                    src.Height,
                    0,
                    OpenTK.Graphics.OpenGL4.PixelFormat.Bgra,
                    PixelType.UnsignedByte,
                    srcData.Scan0
                );
                
                src.UnlockBits(srcData);
                
                // Linear filtering without mipmaps keeps the single-level texture complete.
                // Clamping S and T stops samples at u or v near 0 or 1 from blending in the
                // opposite edge.
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
                
                var cachedTexture = new CachedTexture
                {
                    TextureId = textureId,
                    LastModified = fileModified,
                    Width = src.Width,
                    Height = src.Height
                };
                
                cache[imagePath] = cachedTexture;
                // The bitmap is disposed only after its Width and Height have been copied and its
                // pixels uploaded; glTexImage2D has already copied the data into GL.
                src.Dispose();
                
                return cachedTexture;
            }
            catch (Exception)
            {
                // Any failure, such as an unreadable image or a GL exception, comes back as null,
                // which both render paths treat as nothing to draw.
                return null;
            }
        }
        
        /// <summary>
        /// Deletes every cached GL texture and empties the dictionary. It must run with the owning
        /// context current, as it does in DisposeResources.
        /// </summary>
        public void ClearCache()
        {
            foreach (var cached in cache.Values)
            {
                GL.DeleteTexture(cached.TextureId);
            }
            cache.Clear();
        }
    }
    
    /*
     * Contexto OpenGL Dedicado por Instancia
     * ======================================
     * Cada componente CustomGnomonic tiene su propio contexto OpenGL.
     * Evita conflictos entre múltiples instancias del componente.
     */
    
    /// <summary>
    /// Cada instancia del componente crea su propio contexto OpenGL
    /// evitando conflictos entre múltiples instancias del componente.
    /// </summary>
    public class DedicatedOpenGLContext : IDisposable
    {
        /// <summary>
        /// Hidden 1x1 window whose GL context serves only as this component's offscreen rendering
        /// context. It is null before Initialize succeeds and after Dispose.
        /// </summary>
        private GameWindow context = null;
        private readonly Guid instanceId;
        /// <summary>
        /// Guards context, isDisposed and the context switch. C# locks are re-entrant on the same
        /// thread, so Dispose can call IsContextCurrent while holding it.
        /// </summary>
        private readonly object contextLock = new object();
        private bool isDisposed = false;
        
        /// <summary>
        /// Creates the context and makes it current at once, so a constructed instance is ready for
        /// GL calls on the creating thread. Creation failures surface as InvalidOperationException.
        /// </summary>
        public DedicatedOpenGLContext(Guid id)
        {
            this.instanceId = id;
            Initialize();
        }
        
        private void Initialize()
        {
            lock (contextLock)
            {
                try
                {
                    // Crear contexto oculto y dedicado para esta instancia específica
                    context = new GameWindow(1, 1, 
                        OpenTK.Graphics.GraphicsMode.Default,
                        $"GLContext_{instanceId.ToString("N").Substring(0, 8)}", // Usar primeros 8 chars del GUID
                        GameWindowFlags.Default,
                        DisplayDevice.Default,
                        4, 3, // OpenGL 4.3
                        GraphicsContextFlags.Offscreen);
                    
                    // Making the new context current right away lets the caller issue GL calls
                    // straight after construction.
                    context.MakeCurrent();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Error al crear contexto OpenGL para instancia {instanceId}: {ex.Message}", ex);
                }
            }
        }
        
        /// <summary>
        /// First finishes all pending commands in whatever context is current, then switches to
        /// this one, so work queued in the previous context completes before it is left. Throws
        /// ObjectDisposedException after Dispose, and InvalidOperationException if the context
        /// never existed or the switch fails.
        /// </summary>
        public void MakeCurrent()
        {
            lock (contextLock)
            {
                if (isDisposed)
                {
                    throw new ObjectDisposedException("DedicatedOpenGLContext", $"El contexto de la instancia {instanceId} ha sido liberado");
                }
                
                if (context == null)
                {
                    throw new InvalidOperationException($"Contexto OpenGL no inicializado para instancia {instanceId}");
                }
                
                try
                {
                    GL.Flush();
                    GL.Finish();
                    context.MakeCurrent();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Error al hacer actual el contexto {instanceId}: {ex.Message}", ex);
                }
            }
        }
        
        /// <summary>
        /// Compares the thread's current GL context with this window's. A disposed object, a
        /// missing context or any exception all read as false.
        /// </summary>
        public bool IsContextCurrent()
        {
            lock (contextLock)
            {
                if (isDisposed || context == null) return false;
                try
                {
                    return GraphicsContext.CurrentContext == context.Context;
                }
                catch 
                { 
                    return false; 
                }
            }
        }
        
        /// <summary>
        /// The first call finishes pending work if this context is current, destroys the window,
        /// and marks the object disposed even if teardown throws. Later calls return at once.
        /// </summary>
        public void Dispose()
        {
            lock (contextLock)
            {
                if (isDisposed) return;
                
                try
                {
                    // Vaciar el contexto si es el actual antes de liberarlo
                    if (context != null)
                    {
                        if (IsContextCurrent())
                        {
                            GL.Flush();
                            GL.Finish();
                        }
                        context.Dispose();
                        context = null;
                    }
                }
                catch (Exception ex)
                {
                    // Log error pero no fallar
                    System.Diagnostics.Debug.WriteLine($"Error al liberar contexto {instanceId}: {ex.Message}");
                }
                finally
                {
                    isDisposed = true;
                }
            }
        }
        
        /// <summary>
        /// Destructor to ensure proper cleanup of OpenGL resources.
        /// </summary>
        ~DedicatedOpenGLContext()
        {
            // Runs the same cleanup when the object is collected without an explicit Dispose. The
            // isDisposed check makes it do nothing after an earlier call.
            Dispose();
        }
    }
    
    /// <summary>
    /// Custom Grasshopper component for generating gnomonic projections
    /// of equirectangular panoramas with GPU acceleration.
    /// </summary>
    public class CustomGnomonic : GH_Component
    {
        /// <summary>
        /// Per-component identifier. Its first 8 hex characters name the hidden GL window and tag
        /// every saved file, so files from different components get different names.
        /// </summary>
        private readonly Guid instanceId;
        /// <summary>
        /// Null when context creation failed in the constructor. Every GL handle below belongs to
        /// this context and is only valid while it is current.
        /// </summary>
        private DedicatedOpenGLContext glContext;
        private int shaderProgram;
        private int vao;
        private int vbo;
        private int fbo;
        /// <summary>
        /// Render target of the 180x180 preview; its storage is allocated again on each preview
        /// update.
        /// </summary>
        private int previewTexture;
        /// <summary>
        /// Render target of the full-resolution output; its storage is allocated again at the
        /// requested Width x Height on each run.
        /// </summary>
        private int outputTexture;
        /// <summary>
        /// Latest preview read back from the GPU. Each preview update disposes and replaces it; it
        /// is null until the first update.
        /// </summary>
        private Bitmap previewBitmap;
        private InstanceTextureCache textureCache;
        
        /// <summary>
        /// Set once EnsureInitialized has built the GL objects; reset by DisposeResources.
        /// </summary>
        private bool isInitialized = false;
        private readonly object initLock = new object();
        
        /// <summary>
        /// Inputs of the last rendered preview. The starting values differ from the default inputs
        /// and previewNeedsUpdate starts true, so the first solve always renders a preview.
        /// </summary>
        private string lastImagePath = "";
        private double lastFov = -1.0;
        private double lastHeading = -999.0;
        private double lastPitch = -999.0;
        private double lastRoll = -999.0;
        private bool previewNeedsUpdate = true;
        
        /// <summary>
        /// Ask if the preview widget is available.
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Initializes a new instance of the component.
        /// </summary>
        public CustomGnomonic()
          : base("Img Proc | Custom Gnomonic Projector", "Img Proc | Custom Gnomonic Projector",
              "Transforms equirectangular panoramas by modifying their field of view.",
              "StreetDataInsight", "5 | Image Processing")
        {
            instanceId = Guid.NewGuid();
            textureCache = new InstanceTextureCache();
            try
            {
                // Creating the context here makes it current on the thread that builds the
                // component. A failure is only reported as a runtime error, leaving glContext
                // null.
                glContext = new DedicatedOpenGLContext(instanceId);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error al crear contexto OpenGL: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the exposure location for the component.
        /// </summary>
        /// <returns>The exposure location.</returns>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Registers all input parameters for the component.
        /// </summary>
        /// <param name="pManager">The input parameter manager.</param>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Order matters: SolveInstance reads these by position 0 to 6, and the Optional flags
            // below target positions 0 (Img) and 5 (SavePath).
            pManager.AddParameter(new Param_FilePath(), "Img", "Img",
                "Path to the equirectangular image to process.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("FOV", "FOV",
                "Field of view in degrees (Default is 90).",
                GH_ParamAccess.item, 90.0);
            pManager.AddVectorParameter("Camera", "Camera",
                "Vector3d where X = Heading, Y = Pitch, Z = Roll (in degrees).",
                GH_ParamAccess.item, new Rhino.Geometry.Vector3d(0, 0, 0));
            pManager.AddIntegerParameter("Width", "Width",
                "Output image width in pixels (Default is 3840).",
                GH_ParamAccess.item, 3840);
            pManager.AddIntegerParameter("Height", "Height",
                "Output image height in pixels (Default is 2160).",
                GH_ParamAccess.item, 2160);
            pManager.AddParameter(new Param_FilePath(), "SavePath", "SavePath",
                "Optional path specifying where to save the projected image.\r\n- If it ends with an image extension (e.g., '.png', '.jpg'), it is treated as the full output file path.\r\n- If it is a directory or empty, the image will be saved with a timestamped name in that directory or in a temporary folder.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run",
                "A boolean value to trigger the projection process at full resolution.",
                GH_ParamAccess.item, false);
                
            // Make Img and SavePath explicitly optional WITHOUT editable defaults
            pManager[0].Optional = true;
            pManager[5].Optional = true;
        }

        /// <summary>
        /// Registers all output parameters for the component.
        /// </summary>
        /// <param name="pManager">The output parameter manager.</param>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output 0 receives the saved file path or an empty string; output 1 receives the
            // elapsed-time text.
            pManager.AddParameter(new Param_FilePath(), "ImgPath", "ImgPath",
                "The path to the generated projected image.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Time", "Time",
                "The time spent generating a gnomonic projection.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Initializes OpenGL resources lazily.
        /// </summary>
        private void EnsureInitialized()
        {
            // Builds the GL objects at most once, and the lock keeps concurrent calls from
            // building them twice. With a null glContext nothing is built and isInitialized stays
            // false.
            lock (initLock)
            {
                if (!isInitialized && glContext != null)
                {
                    try
                    {
                        // The context must be current before InitializeOpenGL, because the names
                        // it creates belong to whichever context is current.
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
        /// The core function that gets executed whenever the component is solved.
        /// </summary>
        /// <param name="DA">The data access object.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string imgPath = "";
            double fovDeg = 90.0;
            Rhino.Geometry.Vector3d camera = new Rhino.Geometry.Vector3d(0, 0, 0);
            double headingDeg = 0, pitchDeg = 0, rollDeg = 0;
            int w = 512, h = 512;
            string savePath = "";
            bool run = false;
            
            // Img is optional, so with no path connected GetData fails and the solve returns
            // without setting outputs. Only SavePath tolerates a missing value and falls back to
            // empty.
            if (!DA.GetData(0, ref imgPath)) return;
            if (!DA.GetData(1, ref fovDeg)) return;
            if (!DA.GetData(2, ref camera)) return;
            if (!DA.GetData(3, ref w)) return;
            if (!DA.GetData(4, ref h)) return;
            if (!DA.GetData(5, ref savePath)) savePath = "";
            if (!DA.GetData(6, ref run)) return;
            
            // Validate input path
            if (string.IsNullOrEmpty(imgPath) || !File.Exists(imgPath))
            {
                // A missing or nonexistent image clears the path output and returns before any GL
                // work.
                DA.SetData(0, "");
                DA.SetData(1, 0.0);
                return;
            }
            
            // The Camera vector packs three angles in degrees: X is heading, Y pitch and Z roll.
            headingDeg = camera.X;
            pitchDeg = camera.Y;
            rollDeg = camera.Z;
            // At 180 degrees, tan(fov/2) in the shader goes to infinity and f to 0, so FOV is
            // capped just below that; smaller values pass through unchanged.
            if (fovDeg >= 180.0) fovDeg = 179.99;
            
            // Timing starts after validation and covers the preview and, when Run is true, the
            // full render and save.
            DateTime startOverall = DateTime.Now;
            
            try
            {
                EnsureInitialized();
                // Called even after EnsureInitialized, so the context is current on every solve,
                // including solves that come after other GL work on the thread.
                glContext.MakeCurrent();
                
                // Gnomonic preview in a small texture (180x180)
                if (imgPath != lastImagePath ||
                    Math.Abs(fovDeg - lastFov) > 0.001 ||
                    Math.Abs(headingDeg - lastHeading) > 0.001 ||
                    Math.Abs(pitchDeg - lastPitch) > 0.001 ||
                    Math.Abs(rollDeg - lastRoll) > 0.001 ||
                    previewNeedsUpdate)
                {
                    // Differences under 0.001 degrees count as equal, so small slider jitter
                    // doesn't re-render. The last-* values are stored only if UpdatePreview
                    // returns without throwing.
                    UpdatePreview(imgPath, fovDeg, headingDeg, pitchDeg, rollDeg);
                    
                    lastImagePath = imgPath;
                    lastFov = fovDeg;
                    lastHeading = headingDeg;
                    lastPitch = pitchDeg;
                    lastRoll = rollDeg;
                    previewNeedsUpdate = false;
                    
                    // Marks the component's layout as expired so the canvas redraws it with the
                    // new preview.
                    if (Attributes != null) Attributes.ExpireLayout();
                }
                
                // Full-resolution gnomonic image only if Run = true
                string resultingPath = "";
                if (run)
                {
                    // Renders and saves again on every solve while Run stays true, not only when
                    // Run first switches on.
                    resultingPath = RenderFullResolution(imgPath, fovDeg, headingDeg, pitchDeg, rollDeg, w, h, savePath);
                }
                
                GL.Flush();
                
                // Measured with DateTime.Now and shown to two decimals, e.g. 1.234 s is shown as
                // "Elapsed time: 1.23 seconds".
                TimeSpan overallTime = DateTime.Now - startOverall;
                string overallTimeMsg = $"Elapsed time: {overallTime.TotalSeconds:0.00} seconds";
                
                DA.SetData(0, resultingPath);
                DA.SetData(1, overallTimeMsg);
            }
            catch (Exception ex)
            {
                // Any exception, including a missing context or a failed save, is reported on the
                // component and sets an empty path output.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error al renderizar GPU: {ex.Message}");
                DA.SetData(0, "");
                DA.SetData(1, "Error in time calculation");
            }
        }

        /// <summary>
        /// Initializes all OpenGL resources (VAO, VBO, FBO, textures, shaders).
        /// </summary>
        private void InitializeOpenGL()
        {
            // The vertex stage passes each quad corner through as the clip position and maps it
            // from -1..1 to 0..1 for uv, e.g. corner (-1,-1) gets uv (0,0) and (1,1) gets (1,1).
            string vertexShaderSource = @"
            #version 430 core
            layout(location = 0) in vec2 aPos;
            out vec2 uv;
            void main() {
                uv = aPos * 0.5 + 0.5;
                gl_Position = vec4(aPos, 0.0, 1.0);
            }";
            
            // theta = longitude (yaw): atan(x, z) - left-right rotation
            // phi = latitude (pitch): asin(y) - up-down rotation
            string fragmentShaderSource = @"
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
                vec3 dir = normalize(vec3((uv*2.0 - 1.0) * vec2(1.0, 1.0/aspect), f));
                dir = ApplyRotation(dir);
                float theta = atan(dir.x, dir.z);
                float phi = asin(dir.y);
                vec2 equiUV = vec2((theta + 3.1415926)/6.2831853, 1.0 - (phi + 1.5707963)/3.1415926);
                FragColor = texture(equirect, equiUV);
            }";
            
            // The fragment stage turns each pixel into a view ray. It maps uv to -1..1, divides y
            // by aspect, and sets z = f = 1/tan(fov/2); at FOV 90, f = 1 and the edge x = ±1 lies
            // 45 degrees off axis. The ray is rolled about z, then pitched about x and turned
            // about y by the negated angles, and converted to longitude theta and latitude phi.
            // Then u = (theta + pi)/2pi and v = 1 - (phi + pi/2)/pi, so a straight-ahead ray
            // samples the panorama centre (0.5, 0.5).
            int vs = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(vs, vertexShaderSource);
            GL.CompileShader(vs);
            int fs = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(fs, fragmentShaderSource);
            GL.CompileShader(fs);
            
            shaderProgram = GL.CreateProgram();
            GL.AttachShader(shaderProgram, vs);
            GL.AttachShader(shaderProgram, fs);
            GL.LinkProgram(shaderProgram);
            // Shaders may be flagged for deletion right after linking; the linked program goes on
            // working.
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);
            
            // Four corners of the full clip-space square, drawn as one quad so every output pixel
            // runs the fragment shader.
            float[] vertices = new float[]
            {
                -1f, -1f,
                1f, -1f,
                1f, 1f,
                -1f, 1f
            };
            vao = GL.GenVertexArray();
            vbo = GL.GenBuffer();
            GL.BindVertexArray(vao);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
            // The size is given in bytes: 8 floats x 4 bytes = 32.
            GL.BufferData(BufferTarget.ArrayBuffer, 4 * vertices.Length, vertices, BufferUsageHint.StaticDraw);
            // Attribute 0 is aPos: 2 floats per vertex, an 8-byte stride and offset 0. The VAO
            // records this, so later draws only need to bind it.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
            GL.EnableVertexAttribArray(0);
            
            // Only names are created here. The two textures get storage each time a render sets
            // their size, and the framebuffer gets its attachment at that point.
            fbo = GL.GenFramebuffer();
            previewTexture = GL.GenTexture();
            outputTexture = GL.GenTexture();
        }

        /// <summary>
        /// Updates the preview widget with a 180x180 preview.
        /// </summary>
        private void UpdatePreview(string imgPath, double fovDeg, double headingDeg, double pitchDeg, double rollDeg)
        {
            // Uses the cached panorama texture; if none is available the previous preview bitmap
            // stays unchanged.
            var cachedTexture = textureCache.GetTexture(imgPath);
            if (cachedTexture == null) return;
            
            // Konfigurieren Preview-Textur (180x180)
            GL.BindTexture(TextureTarget.Texture2D, previewTexture);
            // Passing IntPtr.Zero allocates 180x180 RGBA storage without uploading pixels; the
            // render below fills it.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, 180, 180, 0, OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            
            // Konfigurieren FBO
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, previewTexture, 0);
            
            // Erzeugen das Preview
            GL.Viewport(0, 0, 180, 180);
            // The viewport must be set before this call, because RenderGnomonicToFramebuffer reads
            // it back to derive aspect. Here aspect is 180/180 = 1, so the preview is always
            // square whatever Width and Height are.
            RenderGnomonicToFramebuffer(cachedTexture.TextureId, fovDeg, headingDeg, pitchDeg, rollDeg);
            
            // Die Textur auslesen und in Bitmap speichern
            if (previewBitmap != null) previewBitmap.Dispose();
            previewBitmap = new Bitmap(180, 180, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            BitmapData previewData = previewBitmap.LockBits(new Rectangle(0, 0, 180, 180), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Reads the bound framebuffer's attachment as Bgra bytes to match the bitmap's 32bpp
            // ARGB memory layout. GL returns the bottom row first, while the bitmap stores the top
            // row first.
            GL.ReadPixels(0, 0, 180, 180, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, previewData.Scan0);
            previewBitmap.UnlockBits(previewData);
            // Rotating 180 degrees and then mirroring horizontally amounts to a vertical flip,
            // which restores top-down row order.
            previewBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);  // Vertikal spiegeln
            
            // Rebinding the default framebuffer leaves no offscreen target bound for later GL
            // work.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.Flush();
        }
        
        /// <summary>
        /// Renders the full-resolution image and saves it to disk.
        /// </summary>
        private string RenderFullResolution(string imgPath, double fovDeg, double headingDeg, double pitchDeg, double rollDeg, int w, int h, string savePath)
        {
            // Follows the same steps as UpdatePreview, but at w x h into outputTexture, and then
            // saves a PNG. Returns the written path, or an empty string when the image can't be
            // loaded.
            var cachedTexture = textureCache.GetTexture(imgPath);
            if (cachedTexture == null) return "";
            
            // Configure output texture
            GL.BindTexture(TextureTarget.Texture2D, outputTexture);
            // w and h come straight from the inputs. Aspect later becomes w/h, e.g. 3840/2160 ≈
            // 1.778, so the shader scales y by about 0.5625 and the FOV spans the width.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, w, h, 0, OpenTK.Graphics.OpenGL4.PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            
            // Configure FBO
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, outputTexture, 0);
            
            // Render full resolution
            GL.Viewport(0, 0, w, h);
            RenderGnomonicToFramebuffer(cachedTexture.TextureId, fovDeg, headingDeg, pitchDeg, rollDeg);
            
            // Read pixels and save
            Bitmap outBmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            BitmapData outData = outBmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.ReadPixels(0, 0, w, h, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, outData.Scan0);
            outBmp.UnlockBits(outData);
            // Same vertical flip as the preview, since ReadPixels returns rows bottom-up.
            outBmp.RotateFlip(RotateFlipType.Rotate180FlipX);  // Vertikal spiegeln
            
            string resultingPath;
            // An empty SavePath writes to the system temp folder under a name built from the
            // instance id and the current time to the second,
            // gnomonic_<id8>_<yyyyMMdd_HHmmss>.png.
            if (string.IsNullOrEmpty(savePath))
            {
                string instanceIdShort = instanceId.ToString("N").Substring(0, 8);
                resultingPath = Path.Combine(Path.GetTempPath(), $"gnomonic_{instanceIdShort}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            }
            else if (Directory.Exists(savePath))
            {
                // An existing directory gets the same timestamped name inside it.
                string instanceIdShort = instanceId.ToString("N").Substring(0, 8);
                resultingPath = Path.Combine(savePath, $"gnomonic_{instanceIdShort}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            }
            else
            {
                // Any other value is taken as a file path. A missing extension becomes .png and
                // the instance id is appended to the name, e.g. renders/pano becomes
                // renders/pano_<id8>.png. The data is written as PNG whatever the extension says.
                resultingPath = savePath;
                if (!Path.HasExtension(resultingPath)) resultingPath += ".png";
                string directory = Path.GetDirectoryName(resultingPath);
                string fileName = Path.GetFileNameWithoutExtension(resultingPath);
                string extension = Path.GetExtension(resultingPath);
                string instanceIdShort = instanceId.ToString("N").Substring(0, 8);
                resultingPath = Path.Combine(directory, fileName + "_" + instanceIdShort + extension);
            }
            
            // Ensure directory exists
            string saveDirectory = Path.GetDirectoryName(resultingPath);
            // Creates missing parent folders. A bare file name has an empty directory part and is
            // written relative to the working directory.
            if (!string.IsNullOrEmpty(saveDirectory) && !Directory.Exists(saveDirectory))
                Directory.CreateDirectory(saveDirectory);
            
            outBmp.Save(resultingPath, ImageFormat.Png);
            outBmp.Dispose();
            
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.Flush();
            
            return resultingPath;
        }
        
        /// <summary>
        /// Renders gnomonic projection to current framebuffer.
        /// </summary>
        private void RenderGnomonicToFramebuffer(int textureId, double fovDeg, double headingDeg, double pitchDeg, double rollDeg)
        {
            // Expects the target framebuffer and viewport to be set already. It binds the panorama
            // to texture unit 0 and converts each angle from degrees to radians, e.g. 90 becomes
            // about 1.5708.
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
            // Reading the viewport lets the same method serve both the square preview and the
            // full-size output.
            GL.Uniform1(GL.GetUniformLocation(shaderProgram, "aspect"), (float)viewport[2] / viewport[3]);
            
            GL.BindVertexArray(vao);
            GL.DrawArrays(PrimitiveType.Quads, 0, 4);
            // Blocks until drawing is done, so the ReadPixels that follows reads a finished image.
            GL.Finish();
        }

        /// <summary>
        /// Returns the preview Bitmap for the custom preview widget.
        /// </summary>
        public System.Drawing.Bitmap GetPreviewBitmap()
        {
            // Returns the live preview object, not a copy. The next preview update disposes and
            // replaces it, and DisposeResources sets it to null.
            return previewBitmap;
        }

        /// <summary>
        /// Called before SolveInstance.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
        }

        /// <summary>
        /// Creates the custom attributes object.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new StreetDataInsightPGAttributes(this);
        }

        public override Guid ComponentGuid => new Guid("727da5a2-8462-4ce2-86ca-a001c73a20d1");

        protected override System.Drawing.Bitmap Icon => Resources.CustomGnomonic;

        /// <summary>
        /// Destructor to ensure proper cleanup of OpenGL resources.
        /// </summary>
        ~CustomGnomonic()
        {
            // Runs the same cleanup when the component is garbage collected.
            DisposeResources();
        }

        /// <summary>
        /// Explicitly disposes OpenGL resources.
        /// </summary>
        public void DisposeResources()
        {
            // Order matters: the GL objects and cached textures are deleted while this component's
            // context is current, and only then is the context itself destroyed. Zeroing each
            // handle and nulling glContext make a second call skip work already done.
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
                    
                    // Clear texture cache
                    if (textureCache != null)
                        textureCache.ClearCache();
                    
                    GL.Flush();
                    GL.Finish();
                }
                
                // Dispose preview bitmap
                if (previewBitmap != null)
                {
                    previewBitmap.Dispose();
                    previewBitmap = null;
                }
                
                // Dispose dedicated context
                if (glContext != null)
                {
                    glContext.Dispose();
                    glContext = null;
                }
                
                // Cleared so EnsureInitialized would try again, though with glContext now null it
                // builds nothing.
                isInitialized = false;
            }
            catch (Exception ex)
            {
                // Log error but don't throw in disposal
                System.Diagnostics.Debug.WriteLine($"Error disposing CustomGnomonic resources: {ex.Message}");
            }
        }
    }
}
