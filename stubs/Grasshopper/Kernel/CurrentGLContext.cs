// Part of the Grasshopper stand-in (its component server): OpenGL hygiene on Linux for components that make an OpenGL
// context when created (the projection components, through OpenTK on Mesa).
using System;
using System.Runtime.InteropServices;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// A component made with an OpenTK window leaves that window's GL context current on the creating thread. OpenTK closes
    /// the window's X display when the window is disposed, as the component's finalizer does if the object is dropped, and
    /// the next GL call on that thread then crashes in Mesa. So the component server lets go of the context it was left.
    /// </summary>
    internal static class CurrentGLContext
    {
        private static bool unavailable;

        [DllImport("libGL.so.1")] private static extern IntPtr glXGetCurrentContext();
        [DllImport("libGL.so.1")] private static extern IntPtr glXGetCurrentDisplay();
        [DllImport("libGL.so.1")] private static extern bool glXMakeCurrent(IntPtr display, IntPtr drawable, IntPtr context);

        internal static T Released<T>(T created)
        {
            if (unavailable || Environment.OSVersion.Platform != PlatformID.Unix) return created;
            try
            {
                if (glXGetCurrentContext() != IntPtr.Zero) glXMakeCurrent(glXGetCurrentDisplay(), IntPtr.Zero, IntPtr.Zero);
            }
            catch (DllNotFoundException) { unavailable = true; }
            catch (EntryPointNotFoundException) { unavailable = true; }
            return created;
        }
    }
}
