// Stand-in for RhinoCommon's view table (Rhino 3D's API), written from StreetDataInsight's callers: the document's views,
// of which there is one, the active view.
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
    public partial class ViewTable
    {
        public RhinoView ActiveView { get; set; } = new RhinoView();

        /// <summary>Redraws every view.</summary>
        public void Redraw() => ActiveView?.Redraw();
    }
}
