// Stand-in for Grasshopper's component server (Grasshopper.Instances.ComponentServer), written from StreetDataInsight's
// callers: it loads a plug-in assembly, creates its GH_AssemblyInfo and offers every public component and param type.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Grasshopper.Kernel
{
    public class GH_ComponentServer
    {
        private readonly List<GH_AssemblyInfo> libraries = new List<GH_AssemblyInfo>();
        private readonly List<Type> objectTypes = new List<Type>();

        public Dictionary<string, Bitmap> CategoryIcons { get; } = new Dictionary<string, Bitmap>();
        public Dictionary<string, string> CategoryShortNames { get; } = new Dictionary<string, string>();
        public Dictionary<string, char> CategorySymbolNames { get; } = new Dictionary<string, char>();
        public IList<GH_AssemblyInfo> Libraries => libraries;

        public void AddCategoryIcon(string category, Bitmap icon) => CategoryIcons[category] = icon;
        public void AddCategoryShortName(string category, string shortName) => CategoryShortNames[category] = shortName;
        public void AddCategorySymbolName(string category, char symbol) => CategorySymbolNames[category] = symbol;

        public static void UpdateRibbonUI() { }

        /// <summary>Loads a plug-in: creates its assembly info and registers its public object types.</summary>
        public GH_AssemblyInfo LoadAssembly(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract).ToList();
            var info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)).Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)).FirstOrDefault();
            if (info != null) libraries.Add(info);
            objectTypes.AddRange(types.Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null));
            return info;
        }

        /// <summary>A new instance of each registered component and param type.</summary>
        public IEnumerable<IGH_DocumentObject> EmitObjects() => objectTypes.Select(t => CurrentGLContext.Released((IGH_DocumentObject)Activator.CreateInstance(t)));

        public IGH_DocumentObject EmitObject(Guid componentGuid) => EmitObjects().FirstOrDefault(o => o.ComponentGuid == componentGuid);

        /// <summary>A proxy (type and icon) for each registered object type.</summary>
        public IEnumerable<IGH_ObjectProxy> ObjectProxies => objectTypes.Select(t => new GH_ObjectProxy(t)).ToList();
    }

    public interface IGH_ObjectProxy
    {
        Type Type { get; }
        Bitmap Icon { get; }
    }

    internal class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(Type type) { Type = type; }

        public Type Type { get; }
        public Bitmap Icon => ((IGH_DocumentObject)Activator.CreateInstance(Type)).Icon_24x24;
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel;

    public static partial class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_Document ActiveDocument { get; set; }
    }
}
