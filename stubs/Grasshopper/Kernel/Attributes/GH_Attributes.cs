// Stand-in for Grasshopper's object attributes (Grasshopper.Kernel.Attributes), written from StreetDataInsight's
// callers: the box an object occupies on the canvas and its selection state.
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        bool Selected { get; set; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
        IGH_Attributes GetTopLevel { get; }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public abstract partial class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public bool Selected { get; set; }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }

        private bool layoutExpired = true;

        /// <summary>Marks the layout out of date: the next PerformLayout lays the object out again.</summary>
        public virtual void ExpireLayout() => layoutExpired = true;

        /// <summary>Lays the object out if its layout has expired (it starts expired), as Grasshopper does before drawing.</summary>
        public void PerformLayout()
        {
            if (!layoutExpired) return;
            layoutExpired = false;
            Layout();
        }
        protected virtual void Layout() { }
    }

    public partial class GH_ObjectAttributes : GH_Attributes<IGH_DocumentObject>
    {
        public GH_ObjectAttributes(IGH_DocumentObject owner) : base(owner) { }
    }

    public partial class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }
    }
}
