// Stand-in for Grasshopper's GH_Document, written from StreetDataInsight's callers: the objects selected on the canvas.
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    public partial class GH_Document
    {
        /// <summary>The objects whose attributes are selected.</summary>
        public List<IGH_DocumentObject> SelectedObjects() => Objects.Where(o => o.Attributes != null && o.Attributes.Selected).ToList();
    }
}
