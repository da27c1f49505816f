/*
 * Adds a clickable "Open Directory" strip beneath a PathInspector component on the Grasshopper
 * canvas. Layout extends the component's bounds by a 22-unit band. Render paints that band as a
 * black text capsule. The mouse handlers keep hover and press state in two flags, which Render
 * reads to choose the highlight and the overlay. A left click on the band records an undo event,
 * asks the owner to open its current path, and captures the mouse until the release clears the
 * pressed state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace StreetDataInsight
{
    public class PathInspectorAttributes : Grasshopper.Kernel.Attributes.GH_ComponentAttributes
    {
        private bool mouseOver;
        private bool mouseDown;
        private RectangleF buttonArea;
        private RectangleF textArea;

        public PathInspectorAttributes(PathInspector owner) : base(owner)
        {
            this.mouseOver = false;
            this.mouseDown = false;
        }

        protected override void Layout()
        {
            base.Bounds = RectangleF.Empty;
            base.Layout();
            // The band sits directly under the laid-out component, full width and 22 units tall.
            // textArea keeps this full rectangle, while buttonArea is shrunk by 2 units on each
            // side, so a 100 by 22 band gives a 96 by 18 button.
            this.buttonArea = new RectangleF(base.Bounds.Left, base.Bounds.Bottom, base.Bounds.Width, 22f);
            this.textArea = this.buttonArea;
            // The union is taken before the inflate, so the component's bounds cover the whole
            // band including its 2-unit margin.
            base.Bounds = RectangleF.Union(base.Bounds, this.buttonArea);
            this.buttonArea.Inflate(-2f, -2f);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel == GH_CanvasChannel.Objects)
            {
                GH_PaletteStyle impliedStyle = GH_CapsuleRenderEngine.GetImpliedStyle(GH_Palette.Black, base.Selected, base.Owner.Locked, true);
                GH_Capsule gH_Capsule = GH_Capsule.CreateTextCapsule(this.buttonArea, this.textArea, GH_Palette.Black, "Open Directory", 2, 9);
                gH_Capsule.RenderEngine.RenderBackground(graphics, canvas.Viewport.Zoom, impliedStyle);
                // The gloss highlight is left out while the button is pressed, so it looks pushed
                // in.
                if (!this.mouseDown)
                {
                    gH_Capsule.RenderEngine.RenderHighlight(graphics);
                }
                gH_Capsule.RenderEngine.RenderOutlines(graphics, canvas.Viewport.Zoom, impliedStyle);
                if (this.mouseOver)
                {
                    // Hovering adds a translucent gray wash over the already drawn background.
                    gH_Capsule.RenderEngine.RenderBackground_Alternative(graphics, Color.FromArgb(50, Color.Gray), false);
                }
                gH_Capsule.RenderEngine.RenderText(graphics, Color.White);
                // A new capsule is built on every render, so each one is disposed once it has been
                // drawn.
                gH_Capsule.Dispose();
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Clicks count only at zoom 0.5 or higher and inside the inset button. Any other press
            // falls through to the base handler.
            if (e.Button == MouseButtons.Left && sender.Viewport.Zoom >= 0.5f && this.buttonArea.Contains(e.CanvasLocation))
            {
                this.mouseDown = true;
                base.Owner.RecordUndoEvent("Open Directory");

                if (base.Owner is PathInspector pathInspector)
                {
                    pathInspector.OpenCurrentPath();
                }

                // Capture routes the following mouse events here, so the matching mouse-up can
                // clear mouseDown.
                return GH_ObjectResponse.Capture;
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!this.buttonArea.Contains(e.CanvasLocation))
            {
                this.mouseOver = false;
            }
            if (this.mouseDown)
            {
                // Clearing the flag and invalidating redraws the button with its highlight back,
                // and Release ends the capture taken on mouse-down.
                this.mouseDown = false;
                sender.Invalidate();
                return GH_ObjectResponse.Release;
            }
            return base.RespondToMouseUp(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            Point point = GH_Convert.ToPoint(e.CanvasLocation);
            // While any mouse button is held, hover tracking is skipped and the base handler takes
            // the move.
            if (e.Button != MouseButtons.None)
            {
                return base.RespondToMouseMove(sender, e);
            }
            if (this.buttonArea.Contains(point))
            {
                // The canvas is invalidated only when the hover state changes, so moving within
                // the button causes no repeated redraws.
                if (!this.mouseOver)
                {
                    this.mouseOver = true;
                    sender.Invalidate();
                }
                return GH_ObjectResponse.Handled;
            }
            if (this.mouseOver)
            {
                this.mouseOver = false;
                sender.Invalidate();
            }
            return GH_ObjectResponse.Ignore;
        }
    }
}
