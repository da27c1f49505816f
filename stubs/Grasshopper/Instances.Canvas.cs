// Stand-in for Grasshopper's application-wide instances (Grasshopper.Instances) on the GUI side, written from
// StreetDataInsight's callers: the canvas and its window, cursors, the document server and canvas redraws.
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    public static partial class Instances
    {
        public static GH_Canvas ActiveCanvas { get; private set; }
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_CursorServer CursorServer { get; } = new GH_CursorServer();
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();

        public static event CanvasCreatedEventHandler CanvasCreated;

        internal static void OnCanvasCreated(GH_Canvas canvas)
        {
            if (ActiveCanvas == null) ActiveCanvas = canvas;
            Rhino.RhinoApp.UiControl = canvas;
            CanvasCreated?.Invoke(canvas);
        }

        public static void RedrawCanvas() => ActiveCanvas?.Refresh();
    }
}

namespace Grasshopper.Kernel
{
    public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

    /// <summary>The open documents; raises DocumentRemoved when one is closed.</summary>
    public class GH_DocumentServer
    {
        public event DocumentRemovedEventHandler DocumentRemoved;
    }
}
