// Stand-in for System.Runtime.InteropServices.NativeLibrary and DllImportResolver, which Mono's class library lacks.
// Mono finds native libraries by its own probing (lib<name>.so beside the assembly), so a registered resolver is only
// kept; TryLoad and Free load and release a library for real through libdl.
using System.Reflection;

namespace System.Runtime.InteropServices
{
    public delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    public static class NativeLibrary
    {
        private static readonly Collections.Generic.Dictionary<Assembly, DllImportResolver> resolvers = new Collections.Generic.Dictionary<Assembly, DllImportResolver>();

        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (resolver == null) throw new ArgumentNullException(nameof(resolver));
            lock (resolvers)
            {
                if (resolvers.ContainsKey(assembly)) throw new InvalidOperationException("A resolver is already set for the assembly.");
                resolvers[assembly] = resolver;
            }
        }

        public static bool TryLoad(string libraryPath, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            try { handle = dlopen(libraryPath, 2 /* RTLD_NOW */); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return handle != IntPtr.Zero;
        }

        public static void Free(IntPtr handle)
        {
            if (handle != IntPtr.Zero) dlclose(handle);
        }

        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string fileName, int flags);
        [DllImport("libdl.so.2")] private static extern int dlclose(IntPtr handle);
    }
}
