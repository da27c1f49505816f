/*
 * Loads image files into OpenGL 2D textures cached by path, and owns a 1x1 OpenTK window whose GL
 * context those texture calls run in. GetTexture and ClearCache issue GL calls against whatever
 * context is current on the calling thread, so the caller makes an EquirectRemapOpenGLContext
 * current first, and the texture IDs are then tied to that context. A cached entry is reloaded
 * when the file's last-write time is newer than the stored one, and its old texture is deleted
 * first. Each class serializes its own work with its own private lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using OpenTK;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace StreetDataInsight
{
    /// <summary>
    /// Thread-safe texture cache specifically for EquirectRemapComponent
    /// </summary>
    public class EquirectRemapTextureCache
    {
        public class CachedRemapTexture
        {
            public int TextureId { get; set; }
            /// <summary>
            /// The file's write time at load, compared with the file's current write time on each
            /// lookup.
            /// </summary>
            public DateTime LastModified { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Keyed by the exact path string, so two spellings of one file produce two separate
        /// textures.
        /// </summary>
        private Dictionary<string, CachedRemapTexture> cache = new Dictionary<string, CachedRemapTexture>();
        private readonly object cacheLock = new object();
        
        /// <summary>
        /// Get or create OpenGL texture for image path with proper synchronization
        /// </summary>
        public CachedRemapTexture GetTexture(string imagePath)
        {
            lock (cacheLock)
            {
                // A missing file returns null but leaves any cached entry for that path in place.
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                    return null;

                var lastWrite = File.GetLastWriteTime(imagePath);

                // Check if texture exists and is current
                if (cache.ContainsKey(imagePath))
                {
                    var cached = cache[imagePath];
                    // With >=, an unchanged timestamp reuses the texture. If the texture was
                    // stored at time T and the file still reads T, it is returned. If the file now
                    // reads T+5s, the old texture is deleted and the image is reloaded.
                    if (cached.LastModified >= lastWrite)
                        return cached;
                    else
                    {
                        // File has changed, remove from cache
                        GL.DeleteTexture(cached.TextureId);
                        cache.Remove(imagePath);
                    }
                }

                // Load new texture
                try
                {
                    using (var bitmap = new Bitmap(imagePath))
                    {
                        int textureId = GL.GenTexture();
                        GL.BindTexture(TextureTarget.Texture2D, textureId);

                        // Converting to Format32bppArgb puts the bytes in memory as B,G,R,A on
                        // little-endian machines, which is why the upload below declares Bgra.
                        var data = bitmap.LockBits(
                            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                            ImageLockMode.ReadOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppArgb
                        );

                        GL.TexImage2D(
                            TextureTarget.Texture2D,
                            0,
                            PixelInternalFormat.Rgba,
                            bitmap.Width,
                            bitmap.Height,
                            0,
                            OpenTK.Graphics.OpenGL4.PixelFormat.Bgra,
                            PixelType.UnsignedByte,
                            data.Scan0
                        );

                        // Unlocking must come after TexImage2D, because GL reads pixel data from
                        // Scan0 during that call.
                        bitmap.UnlockBits(data);

                        // Only mip level 0 is uploaded, so the min filter must be a non-mipmap
                        // mode such as Linear, or the texture would be incomplete.
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                        // Clamping keeps sampling at the image borders from wrapping to the
                        // opposite edge.
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

                        var cached = new CachedRemapTexture
                        {
                            TextureId = textureId,
                            LastModified = lastWrite,
                            Width = bitmap.Width,
                            Height = bitmap.Height
                        };

                        cache[imagePath] = cached;
                        // Flush submits the upload commands before the texture is handed out.
                        GL.Flush();
                        return cached;
                    }
                }
                catch (Exception ex)
                {
                    // Any load or GL failure returns null, the same result as a missing file.
                    return null;
                }
            }
        }

        public void ClearCache()
        {
            lock (cacheLock)
            {
                // Each delete failure is swallowed, so the remaining IDs are still deleted and the
                // dictionary is still cleared.
                foreach (var tex in cache.Values)
                {
                    try
                    {
                        GL.DeleteTexture(tex.TextureId);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                cache.Clear();
                GL.Flush();
            }
        }
    }

    /// <summary>
    /// Dedicated OpenGL context for EquirectRemapComponent with proper isolation
    /// </summary>
    public class EquirectRemapOpenGLContext : IDisposable
    {
        /// <summary>
        /// A 1x1 window that exists only to supply a GL context. IsContextCurrent compares against
        /// its Context property.
        /// </summary>
        private GameWindow contextWindow;
        private readonly Guid ownerId;
        private bool isDisposed = false;
        private readonly object contextLock = new object();

        public EquirectRemapOpenGLContext(Guid ownerId)
        {
            this.ownerId = ownerId;
            try
            {
                // Requests an OpenGL 4.3 context. The title uses the first 8 hex characters of the
                // owner Guid, because the "N" format has no hyphens.
                contextWindow = new GameWindow(1, 1, 
                    OpenTK.Graphics.GraphicsMode.Default,
                    $"EquirectRemap_{ownerId.ToString("N").Substring(0, 8)}",
                    GameWindowFlags.Default,
                    DisplayDevice.Default,
                    4, 3, // OpenGL version
                    OpenTK.Graphics.GraphicsContextFlags.Default);

                // MakeCurrent immediately after creation
                contextWindow.MakeCurrent();
            }
            catch (Exception ex)
            {
                // Construction fails outright, so no instance exists without a context.
                throw new InvalidOperationException($"Failed to create OpenGL context for instance {ownerId}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Make this context current
        /// </summary>
        public void MakeCurrent()
        {
            lock (contextLock)
            {
                if (isDisposed) throw new ObjectDisposedException($"OpenGL context for {ownerId} has been disposed");

                try
                {
                    // When this context is already current, Flush and then Finish block until
                    // queued commands complete before MakeCurrent is called again.
                    if (IsContextCurrent())
                    {
                        // Context is already current - flush pending GL work first
                        GL.Flush();
                        GL.Finish();
                    }

                    contextWindow.MakeCurrent();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to make context current for instance {ownerId}: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Check if this context is currently active
        /// </summary>
        public bool IsContextCurrent()
        {
            try
            {
                var currentContext = OpenTK.Graphics.GraphicsContext.CurrentContext;
                // Reference comparison against this window's context. A null current context means
                // no context is bound on this thread.
                return currentContext != null && currentContext == contextWindow.Context;
            }
            catch
            {
                // Any exception while querying the current context is treated as "not current".
                return false;
            }
        }

        public void Dispose()
        {
            lock (contextLock)
            {
                if (isDisposed) return;

                try
                {
                    if (contextWindow != null)
                    {
                        // Ensure we clean up in the context where it was created
                        if (!IsContextCurrent())
                        {
                            contextWindow.MakeCurrent();
                        }

                        // Clean up OpenGL resources in proper order
                        GL.Flush();
                        GL.Finish();
                        contextWindow.Dispose();
                        contextWindow = null;
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    // Set in finally so that a failed cleanup still marks the object disposed. A
                    // later Dispose call then returns at once, and MakeCurrent throws
                    // ObjectDisposedException.
                    isDisposed = true;
                }
            }
        }
    }
}
