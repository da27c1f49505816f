/*
 * Keeps one OpenGL texture per image path, decoding the file through a Bitmap into a 2D texture on
 * first request and reusing it while the file's last-write time is not newer than the stored one.
 * GetTexture and ClearCache share one lock, and both issue GL calls on whatever context is current
 * on the calling thread, so that context must be made current before either is called. Textures
 * that are replaced on reload or cleared are deleted from the GPU. Callers get a CachedTexture
 * holding the texture id, size and timestamp, or null when nothing could be loaded.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL4;
using PixelType = OpenTK.Graphics.OpenGL4.PixelType;

namespace StreetDataInsight
{
    /// <summary>
    /// Efficient texture caching system to avoid reloading the same image repeatedly
    /// </summary>
    public class InverseGnomonicTextureCache
    {
        /// <summary>
        /// Keyed by the path string exactly as passed, so two spellings of the same file get
        /// separate textures.
        /// </summary>
        private Dictionary<string, CachedTexture> cache = new Dictionary<string, CachedTexture>();
        private readonly object cacheLock = new object();

        /// <summary>
        /// Gets a cached texture or loads it if not in cache
        /// </summary>
        public CachedTexture GetTexture(string imagePath)
        {
            lock (cacheLock)
            {
                // An empty or missing path returns null before any GL call is made.
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                    return null;

                // Check if texture is already cached and up-to-date
                DateTime fileModified = File.GetLastWriteTime(imagePath);
                
                if (cache.ContainsKey(imagePath))
                {
                    CachedTexture cached = cache[imagePath];
                    
                    // If file hasn't been modified, return cached texture
                    if (cached.LastModified >= fileModified)
                    {
                        // Only a strictly newer write time forces a reload; for example, a file
                        // saved again at the same recorded time keeps its old texture.
                        return cached; // Return cached texture
                    }
                    else
                    {
                        // Remove outdated cache entry
                        GL.DeleteTexture(cached.TextureId);
                        // The stale texture is deleted before reloading so its GPU memory is
                        // released; the fresh entry is stored further down under the same key.
                        cache.Remove(imagePath);
                    }
                }
                
                // Load and cache the texture
                try
                {
                    using (Bitmap bitmap = new Bitmap(imagePath))
                    {
                        // Create OpenGL texture
                        int textureId = GL.GenTexture();
                        // Binding makes the following TexImage2D and TexParameter calls apply to
                        // this texture, which stays bound when the method returns.
                        GL.BindTexture(TextureTarget.Texture2D, textureId);
                        
                            // Read raw pixels first
                            BitmapData bmpData = bitmap.LockBits(
                                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                            // Upload raw data
                            GL.TexImage2D(TextureTarget.Texture2D, 0,
                                PixelInternalFormat.Rgba,
                                bitmap.Width, bitmap.Height, 0,
                                OpenTK.Graphics.OpenGL4.PixelFormat.Bgra,
                                PixelType.UnsignedByte,
                                bmpData.Scan0);

                            // TexImage2D copies the pixels during the call, so the lock can be
                            // released here; Format32bppArgb lays bytes out as B, G, R, A in
                            // memory, which is why the upload names Bgra.
                            bitmap.UnlockBits(bmpData);

                            // Set texture parameters for smooth rendering
                            GL.TexParameter(TextureTarget.Texture2D, 
                                OpenTK.Graphics.OpenGL4.TextureParameterName.TextureMagFilter, 
                                (int)OpenTK.Graphics.OpenGL4.TextureMinFilter.Linear);
                            // A Linear min filter needs no mipmaps, so the single uploaded level
                            // is enough for the texture to be sampled.
                            GL.TexParameter(TextureTarget.Texture2D, 
                                OpenTK.Graphics.OpenGL4.TextureParameterName.TextureMinFilter, 
                                (int)OpenTK.Graphics.OpenGL4.TextureMinFilter.Linear);
                            // Clamping keeps samples at the image edges from blending with the
                            // opposite side.
                            GL.TexParameter(TextureTarget.Texture2D, 
                                OpenTK.Graphics.OpenGL4.TextureParameterName.TextureWrapS, 
                                (int)OpenTK.Graphics.OpenGL4.TextureWrapMode.ClampToEdge);
                            GL.TexParameter(TextureTarget.Texture2D, 
                                OpenTK.Graphics.OpenGL4.TextureParameterName.TextureWrapT, 
                                (int)OpenTK.Graphics.OpenGL4.TextureWrapMode.ClampToEdge);
                        
                        // Create cached texture
                        CachedTexture newCache = new CachedTexture
                        {
                            TextureId = textureId,
                            LastModified = fileModified,
                            Width = bitmap.Width,
                            Height = bitmap.Height
                        };
                        
                        cache[imagePath] = newCache;
                        GL.Flush(); // Ensure OpenGL operations complete
                        
                        return newCache;
                    }
                }
                catch (Exception)
                {
                    // Decoding and GL errors both end here, so callers see the same null as for a
                    // missing file.
                    return null;
                }
            }
        }
        
        
        /// <summary>
        /// Clears all cached textures - only call on forced cleanup
        /// </summary>
        public void ClearCache()
        {
            lock (cacheLock)
            {
                // Each deletion is attempted on its own, so one failure does not stop the rest.
                foreach (var cached in cache.Values)
                {
                    try
                    {
                        GL.DeleteTexture(cached.TextureId);
                    }
                    catch (Exception)
                    {
                        // Expected during shutdown - ignore
                    }
                }
                // The dictionary is emptied even when deletions failed.
                cache.Clear();
                GL.Flush(); // Ensure texture deletions complete
            }
        }
        
        /// <summary>
        /// Cached texture information
        /// </summary>
        public class CachedTexture
        {
            /// <summary>
            /// A GL texture name, usable only with the context it was created in.
            /// </summary>
            public int TextureId { get; set; }
            /// <summary>
            /// Last-write time read before decoding.
            /// </summary>
            public DateTime LastModified { get; set; }
            /// <summary>
            /// Pixel width and height come from the decoded bitmap.
            /// </summary>
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }
}
