/*
 * Gives a component its own OpenGL 4.3 context and keeps that component's image textures in it.
 * DedicatedOpenGLContext builds a 1×1 OpenTK GameWindow, makes its context current on creation,
 * and expects MakeCurrent before GL work and Dispose when finished. InstanceTextureCache loads
 * image files into textures inside the context it is handed and reuses each one until the file on
 * disk is newer. ClearCache deletes them, so every call on one cache must receive the same
 * context.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace StreetDataInsight
{
    /// <summary>
    /// Represents a dedicated OpenGL context for a specific component instance.
    /// Each component should have its own context to avoid conflicts.
    /// </summary>
    public class DedicatedOpenGLContext : IDisposable
    {
        /// <summary>
        /// Owns the GL context and is set to null once disposed.
        /// </summary>
        private GameWindow glWindow;
        private readonly Guid ownerId;
        private bool isDisposed;
        /// <summary>
        /// Dispose flushes when called on this thread, even if the context is not current.
        /// </summary>
        private Thread creationThread;
        /// <summary>
        /// Serialises MakeCurrent and Dispose; IsContextCurrent does not take it.
        /// </summary>
        private readonly object contextLock = new object();

        public DedicatedOpenGLContext(Guid componentId)
        {
            this.ownerId = componentId;
            this.creationThread = Thread.CurrentThread;

            try
            {
                // The window only hosts the context, hence the 1×1 size; the title uses the first
                // eight characters of the GUID, and the forward-compatible 4.3 context excludes
                // deprecated fixed-function calls.
                glWindow = new GameWindow(
                    1, 1,
                    OpenTK.Graphics.GraphicsMode.Default,
                    "TinyPlanet-" + componentId.ToString().Substring(0, 8),
                    GameWindowFlags.Default,
                    OpenTK.DisplayDevice.Default,
                    4, 3,
                    OpenTK.Graphics.GraphicsContextFlags.ForwardCompatible);

                // Make this context current immediately after creation
                glWindow.MakeCurrent();
            }
            catch (Exception ex)
            {
                // Any creation failure surfaces as InvalidOperationException, with the cause kept
                // as the inner exception.
                throw new InvalidOperationException($"Failed to create OpenGL context: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Makes this context current on the calling thread.
        /// Essential for OpenGL operations.
        /// </summary>
        public void MakeCurrent()
        {
            lock (contextLock)
            {
                // Calls after Dispose throw instead of touching a released window.
                if (isDisposed)
                    throw new ObjectDisposedException(nameof(DedicatedOpenGLContext));

                // After binding, one GL.GetError call reads and discards a pending error flag so
                // that later checks start clean.
                try
                {
                    // Flush any pending operations on current context
                    if (IsContextCurrent())
                    {
                        // Flushing happens only when this context is already current, so its
                        // queued commands are sent before it is bound again.
                        GL.Flush();
                    }

                    // Make this context current
                    glWindow.MakeCurrent();

                    // Clear any errors
                    GL.GetError();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"[{ownerId}] MakeCurrent failed: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Checks if this context is currently active on the calling thread.
        /// </summary>
        public bool IsContextCurrent()
        {
            // Returns false when disposed, and any OpenTK exception also counts as not current.
            if (isDisposed || glWindow == null)
                return false;

            try
            {
                var currentContext = OpenTK.Graphics.GraphicsContext.CurrentContext;
                return currentContext != null && currentContext == glWindow.Context;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            lock (contextLock)
            {
                // Repeat calls return at once.
                if (isDisposed)
                    return;

                try
                {
                    if (glWindow != null)
                    {
                        // Must make context current before disposal
                        if (IsContextCurrent() || Thread.CurrentThread == creationThread)
                        {
                            GL.Flush();
                            // Finish blocks until all queued commands complete, before the window
                            // and its context are released.
                            GL.Finish();
                        }

                        // Dispose the GameWindow
                        glWindow.Dispose();
                        glWindow = null;
                    }
                }
                catch (Exception)
                {
                    // Don't throw during disposal
                }
                finally
                {
                    // Set in finally, so the object counts as disposed even if teardown threw, and
                    // later MakeCurrent calls throw.
                    isDisposed = true;
                }
            }
        }
    }

    /// <summary>
    /// Per-instance texture cache that manages textures for a specific component.
    /// </summary>
    public class InstanceTextureCache
    {
        /// <summary>
        /// Keyed by the exact path string, so two spellings of one file get separate textures.
        /// </summary>
        private Dictionary<string, CachedTexture> cache = new Dictionary<string, CachedTexture>();
        private readonly object cacheLock = new object();

        public CachedTexture GetTexture(string imagePath, DedicatedOpenGLContext context)
        {
            lock (cacheLock)
            {
                // Validate inputs
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                    return null;

                // Check for cached texture
                DateTime modifiedTime = File.GetLastWriteTime(imagePath);

                // A cached texture is reused while its stored time is at least the file's last
                // write time; a newer file deletes the old texture before a new one is built.
                if (cache.ContainsKey(imagePath))
                {
                    CachedTexture cached = cache[imagePath];
                    if (cached.LastModified >= modifiedTime)
                        return cached;

                    // Texture is outdated - delete it
                    context.MakeCurrent();
                    GL.DeleteTexture(cached.TextureId);
                    cache.Remove(imagePath);
                }

                // Create new texture with dedicated context
                try
                {
                    // Ensure context is current for OpenGL operations
                    context.MakeCurrent();

                    using (var bitmap = new System.Drawing.Bitmap(imagePath))
                    {
                        // Binding the new texture makes the upload and parameter calls below apply
                        // to it.
                        int textureId = GL.GenTexture();
                        GL.BindTexture(TextureTarget.Texture2D, textureId);

                        // The pixels are locked as 32-bit ARGB, whose bytes lie in B, G, R, A
                        // order in memory, which is why the upload declares Bgra.
                        var bitmapData = bitmap.LockBits(
                            new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                            System.Drawing.Imaging.ImageLockMode.ReadOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                        GL.TexImage2D(TextureTarget.Texture2D,
                                      0,
                                      PixelInternalFormat.Rgba,
                                      bitmap.Width, bitmap.Height,
                                      0,
                                      OpenTK.Graphics.OpenGL4.PixelFormat.Bgra,
                                      PixelType.UnsignedByte,
                                      bitmapData.Scan0);

                        // Unlocking only after TexImage2D keeps Scan0 valid while GL copies the
                        // pixels.
                        bitmap.UnlockBits(bitmapData);

                        // Setup texture parameters
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                        // No mipmaps are built, so the minifying filter must be a non-mipmap one
                        // such as Linear; with GL's default mipmap filter the texture would be
                        // incomplete. Clamping stops edges from wrapping.
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

                        var cachedTexture = new CachedTexture
                        {
                            TextureId = textureId,
                            LastModified = modifiedTime,
                            Width = bitmap.Width,
                            Height = bitmap.Height
                        };

                        // A texture is stored only after its upload succeeds.
                        cache[imagePath] = cachedTexture;

                        // Ensure all operations are complete
                        GL.Flush();

                        return cachedTexture;
                    }
                }
                catch (Exception)
                {
                    // A failure in loading or uploading returns null, the same result as a missing
                    // file, and nothing is cached.
                    return null;
                }
            }
        }

        public void ClearCache(DedicatedOpenGLContext context)
        {
            lock (cacheLock)
            {
                try
                {
                    // GL errors are swallowed, but the dictionary is cleared in finally, so the
                    // cache always ends empty.
                    context.MakeCurrent();

                    foreach (var cached in cache.Values)
                    {
                        GL.DeleteTexture(cached.TextureId);
                    }

                    GL.Flush();
                }
                catch (Exception)
                {
                }
                finally
                {
                    cache.Clear();
                }
            }
        }

        /// <summary>
        /// Returned to callers: the texture name, the file time it was built from, and the image
        /// size in pixels.
        /// </summary>
        public class CachedTexture
        {
            public int TextureId { get; set; }
            public DateTime LastModified { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }
}
