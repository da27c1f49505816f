/*
 * Reprojects rectilinear photographs onto equirectangular canvases on the GPU, leaving pixels
 * outside each photo transparent. SolveInstance validates the inputs and pads the camera list to
 * match the images. It then builds the OpenGL shader and quad once, under a lock. After that it
 * re-renders a small 300x150 preview only when the previewed image, index, orientation or FOV
 * changed. When Run is true, it renders every image at a size derived from its source width and
 * horizontal FOV and saves each as a PNG. The preview and the full-size paths share
 * RenderRemapToFramebuffer, whose fragment shader runs the inverse gnomonic mapping for each
 * output pixel. Every OpenGL step first makes the component's own context current, and
 * DisposeResources tears it all down.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using OpenTK.Graphics.OpenGL4;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace StreetDataInsight
{
    public class InverseGnomonic : GH_Component
    {
        /// <summary>
        /// Unique per component instance and handed to the OpenGL context constructor.
        /// </summary>
        private readonly Guid instanceId;
        private InverseGnomonicOpenGLContext glContext;
        /// <summary>
        /// Program, vertex array and buffer handles stay 0 until InitializeOpenGL runs.
        /// DisposeResources tests them against 0 and resets them to 0.
        /// </summary>
        private int shaderProgram;
        private int vao;
        private int vbo;
        /// <summary>
        /// Replaced on every preview update after the old bitmap is disposed. GetPreviewBitmap
        /// hands it out for drawing.
        /// </summary>
        private Bitmap previewBitmap;
        /// <summary>
        /// The empty path, the -999 angles and index -1 make the first solve always count as a
        /// change. That is because an existing file path is never empty and the clamped index is at
        /// least 0.
        /// </summary>
        private string previewImagePath = "";
        private double previewYaw = -999;
        private double previewPitch = -999;
        private double previewRoll = -999;
        private double previewFovH = -999;
        private double previewFovV = -999;
        private int lastPreviewIndex = -1;
        private InverseGnomonicTextureCache textureCache;
        /// <summary>
        /// Read and written only under initLock, which DisposeResources also takes, so setup and
        /// teardown cannot interleave.
        /// </summary>
        private bool isInitialized = false;
        private readonly object initLock = new object();

        /// <summary>
        /// 300x150 keeps the 2:1 width-to-height ratio of an equirectangular canvas.
        /// </summary>
        private const int PreviewHeight = 150;
        private const int PreviewWidth = 300;

        // Techo máximo de ancho de panorama. El techo real en runtime es
        // min(este valor, GL_MAX_TEXTURE_SIZE consultado al iniciar OpenGL).
        private const int AbsoluteMaxPanoramaWidth = 32768;

        // Ancho mínimo de salida: 360px. Solo actúa como suelo.
        private const int MinPanoramaWidth = 360;

        // GL_MAX_TEXTURE_SIZE consultado una sola vez (requiere contexto activo).
        private int hardwareMaxTextureSize = 16384;



        /// <summary>
        /// Creates the OpenGL context eagerly but defers shader compilation to the first solve. A
        /// context failure is rethrown, so the component cannot be constructed without one.
        /// </summary>
        public InverseGnomonic()
            : base("Projection | Inverse Gnomonic",
                   "Inverse Gnomonic",
                   "Projects a standard rectilinear photograph onto a equirectangular canvas, The output canvas resolution is derived automatically from the source image.",
                   "StreetDataInsight",
                   "06 | Projection")
        {
            instanceId = Guid.NewGuid();
            textureCache = new InverseGnomonicTextureCache();

            try
            {
                glContext = new InverseGnomonicOpenGLContext(instanceId);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to initialize OpenGL context: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Image, Index and Run must resolve or SolveInstance exits early. The FOV point is marked
        /// optional here, but SolveInstance stops without output when it is missing.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Image", "Img", "Source rectilinear image paths.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Index", "Index", "Index of the image to preview.", GH_ParamAccess.item, 0);
            pManager.AddVectorParameter("Camera", "Camera", "Camera orientations stored as Vector3d, where X = Heading, Y = Pitch, and Z = Roll (degrees).", GH_ParamAccess.list);
            pManager.AddPointParameter("FOV", "FOV", "Estimated field of view (X = Horizontal, Y = Vertical, in degrees). Z is ignored.", GH_ParamAccess.item);
            pManager.AddParameter(new Param_FilePath(), "Directory", "Dir", "Optional path for saving the projected images.\r\n- If ends with image extension (.png, .jpg), used as base name.\r\n- If directory or empty, saves with timestamped names.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to process at full resolution.", GH_ParamAccess.item, false);

            pManager[0].Optional = false;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        /// <summary>
        /// Panorama holds one entry per input image when Run is true, with "" for unreadable
        /// entries. Time is empty unless Run is true.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Panorama", "Pano", "Paths to the projected equirectangular images (RGBA, transparent outside the photo patch).", GH_ParamAccess.list);
            pManager.AddTextParameter("Time", "Time", "Elapsed time performing the full-resolution projection.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs InitializeOpenGL once under the lock. If it throws, isInitialized stays false, so
        /// the next solve tries again.
        /// </summary>
        private void EnsureInitialized()
        {
            lock (initLock)
            {
                if (!isInitialized)
                {
                    try
                    {
                        // Shader, buffer and limit queries act on whichever context is current, so
                        // this context must be current first.
                        glContext.MakeCurrent();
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
        /// Validates inputs and, if anything required is missing or invalid, sets empty outputs.
        /// Otherwise it draws the preview and, when Run is true, renders and saves every image in
        /// order.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> ImagePaths = new List<string>();
            int index = 0;
            List<Vector3d> Camera = new List<Vector3d>();
            Point3d fovPoint = Point3d.Unset;
            string SaveDir = "";
            bool Run = false;

            // Missing Image, Index or Run returns without setting any output.
            if (!DA.GetDataList(0, ImagePaths)) return;
            if (!DA.GetData(1, ref index)) return;
            DA.GetDataList(2, Camera);
            DA.GetData(4, ref SaveDir);
            if (!DA.GetData(5, ref Run)) return;

            // A missing FOV reports an error only while Run is true, so the component stays quiet
            // while being wired up.
            if (!DA.GetData(3, ref fovPoint))
            {
                if (Run)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "FOV es obligatorio (Point con X = horizontal, Y = vertical, en grados).");
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "");
                return;
            }

            double FOV_H = fovPoint.X;
            double FOV_V = fovPoint.Y;

            // The shader divides by tan(FOV/2). That value reaches 0 at 0° and grows without bound
            // near 180°, so both ends are rejected.
            if (FOV_H <= 0 || FOV_H >= 180 || FOV_V <= 0 || FOV_V >= 180)
            {
                if (Run)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Las componentes de FOV deben ser > 0 y < 180 grados (lente rectilínea / gnomónica).");
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "");
                return;
            }

            if (ImagePaths == null || ImagePaths.Count == 0)
            {
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "");
                return;
            }

            // Out-of-range indexes are clamped rather than rejected. For example, index 7 with 3
            // paths previews path 2, and -1 previews path 0.
            if (index < 0)
                index = 0;
            else if (index >= ImagePaths.Count)
                index = ImagePaths.Count - 1;

            // If the previewed file is missing, the whole solve stops, even when Run is true and
            // other files exist.
            if (string.IsNullOrEmpty(ImagePaths[index]) || !File.Exists(ImagePaths[index]))
            {
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "");
                return;
            }

            // Pads cameras to one per image. No cameras gives all zeros, one camera is copied to
            // every image, and a shorter list repeats its last entry. For example, two cameras for
            // four images give [c0, c1, c1, c1]. Extra cameras are ignored.
            if (Camera == null || Camera.Count == 0)
            {
                Camera = new List<Vector3d>();
                for (int i = 0; i < ImagePaths.Count; i++)
                    Camera.Add(new Vector3d(0, 0, 0));
            }
            else if (Camera.Count == 1 && ImagePaths.Count > 1)
            {
                Vector3d first = Camera[0];
                Camera.Clear();
                for (int i = 0; i < ImagePaths.Count; i++)
                    Camera.Add(first);
            }
            else if (Camera.Count < ImagePaths.Count)
            {
                // The list is never empty here because the first branch handled that case.
                Vector3d last = Camera.Count > 0 ? Camera[Camera.Count - 1] : new Vector3d(0, 0, 0);
                while (Camera.Count < ImagePaths.Count)
                    Camera.Add(last);
            }

            try
            {
                EnsureInitialized();
                // The context is made current and bindings are reset on every solve, not only at
                // first setup, so leftover bindings do not affect the draws.
                glContext.MakeCurrent();
                ResetOpenGLState();

                double previewYawDeg = Camera[index].X;
                double previewPitchDeg = Camera[index].Y;
                double previewRollDeg = Camera[index].Z;

                // Angles and FOV are compared with a 0.001° tolerance, so tiny floating-point
                // drift does not force a re-render.
                bool needsPreviewUpdate =
                    ImagePaths[index] != previewImagePath ||
                    Math.Abs(previewYawDeg - previewYaw) > 0.001 ||
                    Math.Abs(previewPitchDeg - previewPitch) > 0.001 ||
                    Math.Abs(previewRollDeg - previewRoll) > 0.001 ||
                    Math.Abs(FOV_H - previewFovH) > 0.001 ||
                    Math.Abs(FOV_V - previewFovV) > 0.001 ||
                    index != lastPreviewIndex;

                if (needsPreviewUpdate)
                {
                    // If the texture cache returns null, UpdatePreview returns early and the
                    // previous bitmap stays. These inputs are still recorded as the current
                    // preview state.
                    UpdatePreview(ImagePaths[index], previewYawDeg, previewPitchDeg, previewRollDeg, FOV_H, FOV_V);
                    previewImagePath = ImagePaths[index];
                    previewYaw = previewYawDeg;
                    previewPitch = previewPitchDeg;
                    previewRoll = previewRollDeg;
                    previewFovH = FOV_H;
                    previewFovV = FOV_V;
                    lastPreviewIndex = index;

                    // Expiring the layout makes the custom attributes redraw with the new bitmap.
                    if (Attributes != null)
                        Attributes.ExpireLayout();
                }

                List<string> outputPaths = new List<string>();
                // The clock starts after the preview, so the reported time covers only the
                // full-resolution loop.
                DateTime startTime = DateTime.Now;

                if (Run)
                {
                    for (int i = 0; i < ImagePaths.Count; i++)
                    {
                        // The "" placeholder keeps each output path at the same position as its
                        // input image.
                        if (string.IsNullOrEmpty(ImagePaths[i]) || !File.Exists(ImagePaths[i]))
                        {
                            outputPaths.Add("");
                            continue;
                        }

                        double yaw = Camera[i].X;
                        double pitch = Camera[i].Y;
                        double roll = Camera[i].Z;

                        string outputPath = RenderFullResolution(ImagePaths[i], yaw, pitch, roll, FOV_H, FOV_V, SaveDir, i);
                        outputPaths.Add(outputPath);
                    }
                }

                CleanupIterationState();

                TimeSpan performanceTime = DateTime.Now - startTime;
                // Time is formatted with two decimals, for example "3.47 seconds", and left empty
                // when Run is false.
                string totalTime = Run ? $"{performanceTime.TotalSeconds:0.00} seconds" : "";

                DA.SetDataList(0, outputPaths);
                DA.SetData(1, totalTime);
            }
            catch (Exception ex)
            {
                // Any exception from setup, rendering or saving lands here. Both outputs are
                // replaced, and Time is set to "Error".
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error en renderizado GPU: " + ex.Message);
                DA.SetDataList(0, new List<string>());
                DA.SetData(1, "Error");
            }
        }

        /// <summary>
        /// Unbinds texture unit 0, every framebuffer target, the vertex array, the array buffer and
        /// the program. Drawing then starts from the default state.
        /// </summary>
        private void ResetOpenGLState()
        {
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
        /// Finish blocks until every queued GPU command has completed before the outputs are set.
        /// </summary>
        private void CleanupIterationState()
        {
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.UseProgram(0);
            GL.Flush();
            GL.Finish();
        }

        /// <summary>
        /// Calcula el tamaño del panorama a partir del FOV horizontal.
        ///   - panoramaWidth : el mayor posible hasta agotar resolución o el
        ///                     techo de textura de la GPU.
        ///   - 360px como suelo absoluto.
        ///   - panoramaHeight = panoramaWidth / 2 (1:2).
        /// </summary>
        private void ComputePanoramaSize(
            int sourceWidth,
            double fovHDeg,
            out int panoramaWidth,
            out int panoramaHeight,
            out bool wasClamped,
            out double clampRatio)
        {
            // Example: sourceWidth 4000 with fovH 90° gives tan(45°) = 1. That is a focal length
            // of 2000 px, and 2000·2π ≈ 12566.37 rounds to 12566, which is already even.
            double fovHRad = fovHDeg * Math.PI / 180.0;

            // The focal length in pixels is sourceWidth/2 / tan(fovH/2). A full 360° circle
            // sampled at that pixel density is 2π times the focal length wide.
            int nativeW = (int)Math.Round(
                        sourceWidth / 2.0 / Math.Tan(fovHRad / 2.0) * 2.0 * Math.PI);

            // Alinear el ancho a un número par.
            nativeW -= nativeW % 2;

            // Before InitializeOpenGL queries the hardware, the field default of 16384 is the cap.
            int effectiveMaxWidth = Math.Min(hardwareMaxTextureSize,
                                             AbsoluteMaxPanoramaWidth);

            // The clamp works at both ends: 360 is the floor and the smaller of the GPU and
            // absolute caps is the ceiling. Example: sourceWidth 6000 with fovH 60° gives a native
            // width of about 32648. On a 16384 limit that becomes 16384.
            int clampedW = Math.Max(MinPanoramaWidth,
                                    Math.Min(nativeW, effectiveMaxWidth));

            // Clamping up to the floor also counts as clamped, with a ratio below 1. Example:
            // sourceWidth 50 with fovH 170° gives a native width of 14, raised to 360 with a ratio
            // of about 0.04.
            wasClamped = clampedW != nativeW;
            // The ratio is native width over used width. For example, 32648/16384 ≈ 1.99, which is
            // how much center detail is lost to the ceiling.
            clampRatio = wasClamped
                         ? (double)nativeW / (double)clampedW
                         : 1.0;

            panoramaWidth = clampedW;
            // Integer division keeps the 2:1 ratio; for example, 12566 gives a height of 6283.
            panoramaHeight = clampedW / 2;
        }

        /// <summary>
        /// Builds the remap program and the full-screen quad, then records the GPU's maximum
        /// texture size. It needs the context to be current.
        /// </summary>
        private void InitializeOpenGL()
        {
            // Maps the quad corners from -1..1 to uv 0..1, so each fragment knows its place on the
            // equirectangular canvas.
            string vertexShaderSource = @"
#version 430 core
layout(location = 0) in vec2 aPos;
out vec2 uv;
void main() {
    uv = aPos * 0.5 + 0.5;
    gl_Position = vec4(aPos, 0.0, 1.0);
}";

            // uv becomes longitude -π..π and latitude -π/2..π/2, giving a direction with +z
            // forward and +y up. Yaw turns about Y, pitch about X and roll about Z. GLSL mat3
            // fills columns, so each written row is a column. The transpose brings the direction
            // into camera space. Points behind the camera or outside tan(FOV/2) are transparent,
            // and the rest are sampled with v flipped. Example: uv (0.5, 0.5) with no rotation
            // gives (0,0,1), which samples the photo's center.
            string fragmentShaderSource = @"
#version 430 core
in vec2 uv;
out vec4 FragColor;
uniform sampler2D srcImage;
uniform float yaw;
uniform float pitch;
uniform float roll;
uniform float tanHalfFovH;
uniform float tanHalfFovV;

const float PI = 3.14159265359;

vec3 uvToCartesian(vec2 texCoord) {
    float lon = (texCoord.x * 2.0 - 1.0) * PI;
    float lat = texCoord.y * PI - PI * 0.5;

    float x = cos(lat) * sin(lon);
    float y = sin(lat);
    float z = cos(lat) * cos(lon);

    return vec3(x, y, z);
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
    vec3 worldDir = uvToCartesian(uv);
    mat3 rotMat = rotationMatrix(yaw, pitch, roll);

    // Mundo -> camara local: transpuesta = inversa (matriz ortonormal)
    vec3 camDir = transpose(rotMat) * worldDir;

    // Detras de la camara: transparente
    if (camDir.z <= 0.0) {
        FragColor = vec4(0.0);
        return;
    }

    // Proyeccion pinhole / gnomonica
    float ndcX = camDir.x / camDir.z;
    float ndcY = camDir.y / camDir.z;

    // Fuera del frustum de la foto: transparente
    if (abs(ndcX) > tanHalfFovH || abs(ndcY) > tanHalfFovV) {
        FragColor = vec4(0.0);
        return;
    }

    float u = 0.5 + 0.5 * (ndcX / tanHalfFovH);
    float v = 0.5 - 0.5 * (ndcY / tanHalfFovV);

    FragColor = texture(srcImage, vec2(u, v));
}";

            int vertexShader = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(vertexShader, vertexShaderSource);
            GL.CompileShader(vertexShader);
            // Any non-empty info log counts as failure, including warning-only logs from some
            // drivers.
            string vertexLog = GL.GetShaderInfoLog(vertexShader);
            if (!string.IsNullOrEmpty(vertexLog))
                throw new InvalidOperationException("Vertex shader error: " + vertexLog);

            int fragmentShader = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(fragmentShader, fragmentShaderSource);
            GL.CompileShader(fragmentShader);
            string fragmentLog = GL.GetShaderInfoLog(fragmentShader);
            if (!string.IsNullOrEmpty(fragmentLog))
                throw new InvalidOperationException("Fragment shader error: " + fragmentLog);

            shaderProgram = GL.CreateProgram();
            GL.AttachShader(shaderProgram, vertexShader);
            GL.AttachShader(shaderProgram, fragmentShader);
            GL.LinkProgram(shaderProgram);
            string linkLog = GL.GetProgramInfoLog(shaderProgram);
            if (!string.IsNullOrEmpty(linkLog))
                throw new InvalidOperationException("Shader program error: " + linkLog);

            // Deleting the shaders after linking only flags them; the linked program keeps
            // working.
            GL.DeleteShader(vertexShader);
            GL.DeleteShader(fragmentShader);

            // Four clip-space corners drawn as a triangle fan cover the whole viewport, so the
            // fragment shader runs for every canvas pixel.
            float[] vertices = { -1.0f, -1.0f, 1.0f, -1.0f, 1.0f, 1.0f, -1.0f, 1.0f };

            vao = GL.GenVertexArray();
            vbo = GL.GenBuffer();

            GL.BindVertexArray(vao);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, sizeof(float) * vertices.Length, vertices, BufferUsageHint.StaticDraw);
            // Attribute 0 with two floats per vertex matches layout(location = 0) in vec2 aPos in
            // the vertex shader.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
            GL.EnableVertexAttribArray(0);

            // GL_MAX_TEXTURE_SIZE consultado via glGetInteger: límite real de
            // TexImage2D en esta máquina.
            GL.GetInteger(GetPName.MaxTextureSize, out hardwareMaxTextureSize);

            GL.Flush();
            GL.Finish();
        }

        /// <summary>
        /// Renders into a temporary 300x150 texture attached to a framebuffer, reads it back into a
        /// new bitmap, and always frees the GL objects in finally.
        /// </summary>
        private void UpdatePreview(string imgPath, double yawDeg, double pitchDeg, double rollDeg, double fovHDeg, double fovVDeg)
        {
            glContext.MakeCurrent();

            var cachedTexture = textureCache.GetTexture(imgPath);
            if (cachedTexture == null)
                return;

            int renderTex = GL.GenTexture();
            int fbo = GL.GenFramebuffer();

            try
            {
                GL.BindTexture(TextureTarget.Texture2D, renderTex);
                // IntPtr.Zero allocates storage without uploading data; the draw fills it
                // afterwards.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, PreviewWidth, PreviewHeight, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, renderTex, 0);
                GL.Viewport(0, 0, PreviewWidth, PreviewHeight);

                // The canvas is cleared to fully transparent black, so nothing from earlier use
                // shows through.
                GL.ClearColor(0f, 0f, 0f, 0f);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                RenderRemapToFramebuffer(cachedTexture.TextureId, yawDeg, pitchDeg, rollDeg, fovHDeg, fovVDeg);

                if (previewBitmap != null)
                    previewBitmap.Dispose();

                previewBitmap = new Bitmap(PreviewWidth, PreviewHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var bmpData = previewBitmap.LockBits(
                    new Rectangle(0, 0, PreviewWidth, PreviewHeight),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                // GL's BGRA byte order matches the bytes of a Format32bppArgb bitmap. Its stride
                // of width·4 also suits GL's default 4-byte pack alignment, so rows land directly
                // in Scan0.
                GL.ReadPixels(0, 0, PreviewWidth, PreviewHeight, PixelFormat.Bgra, PixelType.UnsignedByte, bmpData.Scan0);
                previewBitmap.UnlockBits(bmpData);

                // ReadPixels returns the bottom row first while bitmaps store the top row first,
                // so the image is flipped vertically.
                previewBitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);

                GL.Flush();
            }
            finally
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
                GL.BindTexture(TextureTarget.Texture2D, 0);
                GL.DeleteFramebuffer(fbo);
                GL.DeleteTexture(renderTex);
                GL.Flush();
            }
        }

        /// <summary>
        /// Same draw-and-readback as the preview, but at the size from ComputePanoramaSize. It then
        /// writes a PNG and returns its path, or "" when the cache returns no texture.
        /// </summary>
        private string RenderFullResolution(string imgPath, double yawDeg, double pitchDeg, double rollDeg, double fovHDeg, double fovVDeg, string savePath, int imageIndex)
        {
            glContext.MakeCurrent();

            var cachedTexture = textureCache.GetTexture(imgPath);
            if (cachedTexture == null)
                return "";

            // Resolución derivada: el mayor panorama posible hasta respetar el
            // máximo de la imagen original (ecuación sourceWidth / 2 / tan(fovH/2),
            // multiplicada por 2π y alineada a par) y el techo real de textura de
            // la GPU. 360px es el suelo absoluto.
            ComputePanoramaSize(cachedTexture.Width, fovHDeg,
                                out int panoramaWidth, out int panoramaHeight,
                                out bool wasClamped, out double clampRatio);

            // A ratio above 1.15 is reported as a warning, otherwise as a remark. For example,
            // 32648 clamped to 16384 warns "~2.0x".
            if (wasClamped)
            {
                GH_RuntimeMessageLevel message = clampRatio > 1.15
                    ? GH_RuntimeMessageLevel.Warning
                    : GH_RuntimeMessageLevel.Remark;

                string note = clampRatio > 1.15
                    ? $"resolución nativa reducida ~{clampRatio:0.0}x en el centro del parche"
                    : "pérdida de resolución mínima";

                AddRuntimeMessage(
                    message,
                    $"Panorama para la imagen índice {imageIndex} ajustado a {panoramaWidth}x{panoramaHeight} " +
                    $"(límite de textura de tu GPU: {hardwareMaxTextureSize}px, {note}).");
            }

            int renderTex = GL.GenTexture();
            int fbo = GL.GenFramebuffer();

            try
            {
                GL.BindTexture(TextureTarget.Texture2D, renderTex);
                // Allocation grows quickly: 16384x8192 RGBA is 512 MiB on the GPU, and the bitmap
                // below takes the same again in host memory.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba,
                    panoramaWidth, panoramaHeight, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                    TextureTarget.Texture2D, renderTex, 0);
                GL.Viewport(0, 0, panoramaWidth, panoramaHeight);

                GL.ClearColor(0f, 0f, 0f, 0f);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                RenderRemapToFramebuffer(cachedTexture.TextureId, yawDeg, pitchDeg, rollDeg, fovHDeg, fovVDeg);

                Bitmap resultImage = new Bitmap(panoramaWidth, panoramaHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var bmpData = resultImage.LockBits(
                    new Rectangle(0, 0, panoramaWidth, panoramaHeight),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                GL.ReadPixels(0, 0, panoramaWidth, panoramaHeight, PixelFormat.Bgra, PixelType.UnsignedByte, bmpData.Scan0);
                resultImage.UnlockBits(bmpData);
                resultImage.RotateFlip(RotateFlipType.RotateNoneFlipY);

                string actualSavePath = GenerateOutputPath(imgPath, savePath, yawDeg, pitchDeg, rollDeg, panoramaWidth, panoramaHeight, imageIndex);
                string directory = Path.GetDirectoryName(actualSavePath);
                // Creates missing folders for a generated path. An empty directory name means a
                // bare file name, which is left to the current folder.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // The file is always encoded as PNG, whatever extension the generated name
                // carries.
                resultImage.Save(actualSavePath, System.Drawing.Imaging.ImageFormat.Png);
                resultImage.Dispose();

                GL.Flush();
                GL.Finish();

                return actualSavePath;
            }
            finally
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
                GL.BindTexture(TextureTarget.Texture2D, 0);
                GL.DeleteFramebuffer(fbo);
                GL.DeleteTexture(renderTex);
                GL.Flush();
                GL.Finish();
            }
        }

        /// <summary>
        /// Builds the output file name. The microsecond timestamp plus the image index keep names
        /// distinct across images and runs.
        /// </summary>
        private string GenerateOutputPath(string imgPath, string savePath, double yaw, double pitch, double roll, int panoramaWidth, int panoramaHeight, int imageIndex)
        {
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_ffffff");
            // Example: yaw 12.5, pitch -3, roll 0 gives "y12p50_p-3p00_r0p00", with '.' swapped
            // for 'p'.
            string orientationSuffix = $"y{yaw:F2}_p{pitch:F2}_r{roll:F2}".Replace(".", "p");
            string indexSlug = $"idx{imageIndex:D4}";
            string canvasSlug = $"{panoramaWidth}x{panoramaHeight}";

            // With no save path, files go to the user's temp folder, named after the source image.
            if (string.IsNullOrEmpty(savePath))
            {
                string baseName = Path.GetFileNameWithoutExtension(imgPath);
                string fileName = $"{baseName}_{indexSlug}_gnomonic_{canvasSlug}_{orientationSuffix}_{timestamp}.png";
                return Path.Combine(Path.GetTempPath(), fileName);
            }

            // An existing directory receives files named like the temp case.
            if (Directory.Exists(savePath))
            {
                string baseName = Path.GetFileNameWithoutExtension(imgPath);
                return Path.Combine(savePath, $"{baseName}_{indexSlug}_gnomonic_{canvasSlug}_{orientationSuffix}_{timestamp}.png");
            }

            // Anything else is treated as a base file name. Example: "out/pano" becomes
            // "out/pano_idx0003_12566x6283_<orientation>_<timestamp>.png".
            if (!Path.HasExtension(savePath))
                savePath += ".png";

            string dir = Path.GetDirectoryName(savePath);
            string name = Path.GetFileNameWithoutExtension(savePath);
            string ext = Path.GetExtension(savePath);
            return Path.Combine(dir, $"{name}_{indexSlug}_{canvasSlug}_{orientationSuffix}_{timestamp}{ext}");
        }

        /// <summary>
        /// Draws the source texture through the remap program into whatever framebuffer and
        /// viewport the caller has bound. The caller then reads back the result.
        /// </summary>
        private void RenderRemapToFramebuffer(int textureId, double yawDeg, double pitchDeg, double rollDeg, double fovHDeg, double fovVDeg)
        {
            double fovHRad = fovHDeg * Math.PI / 180.0;
            double fovVRad = fovVDeg * Math.PI / 180.0;

            // The half-FOV tangents are computed once on the CPU, so the shader compares slopes
            // directly. For example, 90° gives 1.0.
            float tanHalfFovH = (float)Math.Tan(fovHRad / 2.0);
            float tanHalfFovV = (float)Math.Tan(fovVRad / 2.0);

            GL.UseProgram(shaderProgram);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, textureId);

            int texLoc = GL.GetUniformLocation(shaderProgram, "srcImage");
            // The sampler is pointed at unit 0, the unit the texture was just bound to.
            GL.Uniform1(texLoc, 0);

            int yawLoc = GL.GetUniformLocation(shaderProgram, "yaw");
            int pitchLoc = GL.GetUniformLocation(shaderProgram, "pitch");
            int rollLoc = GL.GetUniformLocation(shaderProgram, "roll");
            int halfFovHLoc = GL.GetUniformLocation(shaderProgram, "tanHalfFovH");
            int halfFovVLoc = GL.GetUniformLocation(shaderProgram, "tanHalfFovV");

            // The shader expects radians, so degrees are converted here.
            GL.Uniform1(yawLoc, (float)(yawDeg * Math.PI / 180.0));
            GL.Uniform1(pitchLoc, (float)(pitchDeg * Math.PI / 180.0));
            GL.Uniform1(rollLoc, (float)(rollDeg * Math.PI / 180.0));
            GL.Uniform1(halfFovHLoc, tanHalfFovH);
            GL.Uniform1(halfFovVLoc, tanHalfFovV);

            GL.BindVertexArray(vao);
            GL.DrawArrays(PrimitiveType.TriangleFan, 0, 4);
            // Blocks until the draw completes, before the caller reads pixels back.
            GL.Finish();
        }

        /// <summary>
        /// Returns the live field: null before the first preview, and disposed when the next
        /// preview is rendered.
        /// </summary>
        public Bitmap GetPreviewBitmap()
        {
            return previewBitmap;
        }

        public override void CreateAttributes()
        {
            m_attributes = new InverseGnomonicComponentAttributes(this);
        }

        /// <summary>
        /// Runs on the finalizer thread, which makes the context current there before freeing GL
        /// objects.
        /// </summary>
        ~InverseGnomonic()
        {
            DisposeResources();
        }

        /// <summary>
        /// Frees GL objects only if setup completed, then disposes the preview bitmap and the
        /// context. The first exception silently ends the method and skips the remaining steps.
        /// </summary>
        public void DisposeResources()
        {
            lock (initLock)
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

                        // The cache is cleared while the context is still current and before the
                        // context is disposed.
                        if (textureCache != null)
                            textureCache.ClearCache();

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

                    // Reset so that a later EnsureInitialized would not treat the freed handles as
                    // live.
                    isInitialized = false;
                }
                catch
                {
                }
            }
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.InverseGnomonic;
        /// <summary>
        /// Fixed identifier that Grasshopper uses to match this component in saved definitions, so
        /// it must not change.
        /// </summary>
        public override System.Guid ComponentGuid => new Guid("A34C73FF-4F3C-4A12-8CC5-366BBFD2D0C1");
    }
}
