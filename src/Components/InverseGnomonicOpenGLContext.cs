using System;
using System.Drawing;
using System.Drawing.Imaging;
using Grasshopper.Kernel;
using Rhino.Geometry;
using OpenTK.Graphics.OpenGL4;
using OpenTK;
using PixelType = OpenTK.Graphics.OpenGL4.PixelType;

namespace StreetDataInsight
{
    /// <summary>
    /// DEDICATED OpenGL context for each InverseGnomonicProjection instance.
    /// This ensures complete isolation between instances and prevents cross-contamination.
    /// </summary>
    public class InverseGnomonicOpenGLContext : IDisposable
    {
        private GameWindow contextWindow;
        private readonly Guid ownerId;
        private bool isDisposed = false;
        private readonly object contextLock = new object();

        /// <summary>
        /// Creates a new OpenGL context specifically for this instance.
        /// </summary>
        /// <param name="ownerId">Unique identifier linking this context to its owner instance</param>
        public InverseGnomonicOpenGLContext(Guid ownerId)
        {
            this.ownerId = ownerId;

            try
            {
                // Create a headless OpenGL context for this instance
                contextWindow = new GameWindow(1, 1, OpenTK.Graphics.GraphicsMode.Default,
                    "InverseGnomonic_" + ownerId.ToString("N").Substring(0, 8), GameWindowFlags.Default,
                    OpenTK.DisplayDevice.Default, 4, 3, OpenTK.Graphics.GraphicsContextFlags.Default);

                // Make this context current
                contextWindow.MakeCurrent();
            }
            catch (Exception ex)
            {
                // Context creation failure - throw exception so caller can handle it
                throw new InvalidOperationException($"Failed to create OpenGL context for instance {ownerId}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Makes this instance's OpenGL context current.
        /// MUST be called before any OpenGL operations on this instance's textures.
        /// </summary>
        public void MakeCurrent()
        {
            lock (contextLock)
            {
                if (isDisposed)
                    throw new ObjectDisposedException($"OpenGL context for {ownerId} has been disposed");

                try
                {
                    // If context is already current, ensure state is clean first
                    if (this.IsContextCurrent())
                    {
                        OpenTK.Graphics.OpenGL4.GL.Flush();
                        OpenTK.Graphics.OpenGL4.GL.Finish();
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
        /// Checks if this instance's context is currently active.
        /// </summary>
        public bool IsContextCurrent()
        {
            try
            {
                var currentContext = OpenTK.Graphics.GraphicsContext.CurrentContext;
                return currentContext != null && currentContext == contextWindow.Context;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Releases the OpenGL context and frees GPU resources.
        /// </summary>
        public void Dispose()
        {
            lock (contextLock)
            {
                if (isDisposed)
                    return;

                try
                {
                    // Clean up OpenGL context - must be current
                    if (contextWindow != null)
                    {
                        // Ensure this context is current before disposing
                        if (!IsContextCurrent())
                        {
                            contextWindow.MakeCurrent();
                        }

                        OpenTK.Graphics.OpenGL4.GL.Flush();
                        OpenTK.Graphics.OpenGL4.GL.Finish();

                        contextWindow.Dispose();
                        contextWindow = null;
                    }
                }
                catch (Exception)
                {
                    // Can't throw from Dispose - ignore and continue
                }
                finally
                {
                    isDisposed = true;
                }
            }
        }
    }
}
