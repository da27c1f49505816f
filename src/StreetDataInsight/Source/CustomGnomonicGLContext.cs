/*
 * Two helpers for the gnomonic component. One caches panorama textures keyed by file path and
 * reloads a texture when the file's write time is newer. The other wraps a hidden 1×1 OpenTK
 * window whose OpenGL 4.3 context the component must make current before it makes any GL call. The
 * cache issues GL calls on whatever context is current, so its texture names are only valid in the
 * context that was current when they were loaded.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace StreetDataInsight
{
    public class CustomGnomonicTextureCache
    {
        /// <summary>
        /// TextureId is a GL texture name; LastModified is the file's write time at upload and
        /// decides whether the texture is reused.
        /// </summary>
        public class CachedTexture
        {
            public int TextureId { get; set; }
            public DateTime LastModified { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Keys are the exact path strings, so two spellings of the same file load two separate
        /// textures.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, CachedTexture> cache = new System.Collections.Generic.Dictionary<string, CachedTexture>();

        /// <summary>
        /// Returns null for an empty or missing path or a failed load. It reuses the cached texture
        /// unless the file was rewritten later, in which case the old texture is deleted and the
        /// file uploaded again.
        /// </summary>
        public CachedTexture GetTexture(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return null;
            }

            DateTime fileModified = File.GetLastWriteTime(imagePath);

            if (cache.ContainsKey(imagePath))
            {
                CachedTexture cachedTexture = cache[imagePath];
                if (cachedTexture.LastModified >= fileModified)
                {
                    return cachedTexture;
                }
                else
                {
                    GL.DeleteTexture(cachedTexture.TextureId);
                    cache.Remove(imagePath);
                }
            }

            try
            {
                // LockBits with Format32bppArgb converts any source pixel format to B,G,R,A bytes,
                // which is why the upload declares Bgra.
                using (Bitmap bmp = new Bitmap(imagePath))
                {
                    int textureId = GL.GenTexture();
                    GL.BindTexture(TextureTarget.Texture2D, textureId);

                    BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                        ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                    GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba,
                        bmp.Width, bmp.Height, 0,
                        OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, bmpData.Scan0);

                    bmp.UnlockBits(bmpData);

                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                    // Clamping keeps lookups near u = 0 or 1, the panorama seam, from wrapping to
                    // the opposite edge.
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

                    CachedTexture newTexture = new CachedTexture
                    {
                        TextureId = textureId,
                        LastModified = fileModified,
                        Width = bmp.Width,
                        Height = bmp.Height
                    };
                    cache[imagePath] = newTexture;

                    return newTexture;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Needs the owning context current; it deletes every cached texture and empties the map.
        /// </summary>
        public void ClearCache()
        {
            foreach (var texture in cache.Values)
            {
                GL.DeleteTexture(texture.TextureId);
            }
            cache.Clear();
        }
    }

    /// <summary>
    /// Owns one hidden window per component instance whose context runs the component's GL work.
    /// Once disposed, MakeCurrent throws ObjectDisposedException.
    /// </summary>
    public class CustomGnomonicGLContext : IDisposable
    {
        private GameWindow context;
        private bool isDisposed = false;
        private readonly object contextLock = new object();
        private readonly Guid instanceId;

        public CustomGnomonicGLContext(Guid id)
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
                    // Version 4.3 is requested so that the component's "#version 430" shaders
                    // compile.
                    context = new GameWindow(
                        1,
                        1,
                        GraphicsMode.Default,
                        "GLContext_" + instanceId.ToString("N").Substring(0, 8),
                        GameWindowFlags.Default,
                        DisplayDevice.Default,
                        4,
                        3,
                        GraphicsContextFlags.Default
                    );

                    // Making it current immediately means the component's first GL calls after
                    // construction already target this context.
                    context.MakeCurrent();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Error al crear contexto OpenGL para instancia {instanceId}: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Flushes and finishes work on whichever context is current, possibly another instance's,
        /// before switching to this one.
        /// </summary>
        public void MakeCurrent()
        {
            lock (contextLock)
            {
                if (isDisposed)
                    throw new ObjectDisposedException("CustomGnomonicGLContext", $"El contexto de la instancia {instanceId} ha sido liberado");
                    
                if (context == null)
                    throw new InvalidOperationException($"Contexto OpenGL no inicializado para instancia {instanceId}");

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
        /// Compares the calling thread's current context with this window's context; it returns
        /// false when disposed or when the check throws.
        /// </summary>
        public bool IsContextCurrent()
        {
            lock (contextLock)
            {
                if (isDisposed || context == null)
                    return false;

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
        /// Calls after the first return at once. isDisposed is set in finally even if teardown
        /// throws. The nested IsContextCurrent call takes the same lock again, which is allowed
        /// because Monitor locks are re-entrant.
        /// </summary>
        public void Dispose()
        {
            lock (contextLock)
            {
                if (isDisposed)
                    return;

                try
                {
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
                catch (Exception)
                {
                    // Silenciar errores de disposal
                }
                finally
                {
                    isDisposed = true;
                }
            }
        }

        ~CustomGnomonicGLContext()
        {
            Dispose();
        }
    }
}
