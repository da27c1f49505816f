// Stand-in for RhinoCommon's RhinoApp (the running Rhino application), written from StreetDataInsight's callers:
// running work on the UI thread, the plug-ins that are loaded, and the application closing.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Grasshopper")]

namespace Rhino
{
    public static partial class RhinoApp
    {
        /// <summary>A control living on the UI thread (Grasshopper's canvas sets it when it is created).</summary>
        internal static Control UiControl { get; set; }

        /// <summary>Runs the method on the UI thread: at once when called there, else queued to it.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            var ui = UiControl;
            if (ui != null && ui.IsHandleCreated && ui.InvokeRequired) ui.BeginInvoke(method, args);
            else method.DynamicInvoke(args);
        }

        public static bool IsExiting { get; private set; }

        public static event EventHandler Closing;

        /// <summary>The scripting object of a loaded plug-in (its assembly), or null when it is not loaded.</summary>
        public static object GetPlugInObject(string plugin) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, plugin, StringComparison.OrdinalIgnoreCase));
    }
}
