/*
 * Lays out and draws a keypoint component with a fixed-size body and a clickable radio circle
 * beside each of its first two outputs; clicking a circle toggles one of two visibility flags on
 * the owner. Layout computes the inner box, places the parameters, and then derives the circle
 * rectangles from the output parameters' bounds, so circle positions follow the latest layout
 * pass. Render paints the capsule, the icon and the circles from those rectangles, while both
 * mouse handlers hit-test the same rectangles enlarged by 3 units on each side. A click flips the
 * flag and then redraws both the canvas and the active Rhino viewport.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace StreetDataInsight
{
    /// <summary>
    /// Custom attributes class for the keypoint visualization component.
    /// Draws a radio button next to each of the first two outputs.
    /// </summary>
    public class SDI_KPComponentAttributes : GH_ComponentAttributes
    {
        // Stores the bounds of each radio button control
        private List<RectangleF> radioButtonBounds = new List<RectangleF>();

        public SDI_KPComponentAttributes(SDI_KPComponent owner)
            : base(owner) { }

        protected override void Layout()
        {
            // Set the pivot and define inner element bounds
            Pivot = GH_Convert.ToPoint(Pivot);
            // The pivot is first snapped to integer coordinates. The inner box is then 45 wide and
            // 164 tall, starting 10 units left of the pivot.
            m_innerBounds = new RectangleF(Pivot.X - 10F, Pivot.Y, 45F, 164F);

            // Lay out standard input/output parameters
            LayoutInputParams(Owner, m_innerBounds);
            // Output layout must run before LayoutRadioButtons, because that method reads the
            // output attributes' bounds set here.
            LayoutOutputParams(Owner, m_innerBounds);

            // Calculate the position of each toggle
            LayoutRadioButtons();

            // Define final component bounds
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        private void LayoutRadioButtons()
        {
            // Vertically align with the first two outputs on the right
            radioButtonBounds = Owner.Params.Output
                .Take(2)
                .Where(p => p.Attributes != null)
                .Select(p =>
                {
                    RectangleF bounds = p.Attributes.Bounds;
                    float x = m_innerBounds.Right - 16f;
                    // Each circle is 12 by 12, with its right edge 4 units inside the inner box,
                    // and is centred on its output row; for example, an output at Y 100 with
                    // height 20 gives y = 100 + 10 - 6 = 104.
                    float y = bounds.Y + bounds.Height / 2f - 6f;
                    return new RectangleF(x, y, 12f, 12f);
                }).ToList();
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Only the Objects channel is drawn by hand; wires and the other channels use the
            // default rendering.
            if (channel != GH_CanvasChannel.Objects)
            {
                base.Render(canvas, graphics, channel);
                return;
            }

            RenderComponentCapsule(canvas, graphics, true, false, true, true, true, true);

            // The 24 by 24 icon is centred vertically, and its right edge sits 2 units left of the
            // inner box's horizontal centre.
            if (Owner.Icon_24x24 != null)
                graphics.DrawImage(Owner.Icon_24x24, new RectangleF(
                    m_innerBounds.X + m_innerBounds.Width / 2f - 22f,
                    m_innerBounds.Y + m_innerBounds.Height / 2f - 12f, 24f, 24f));

            if (Owner is SDI_KPComponent c)
            {
                // Index 0 maps to KeypointsVisible and index 1 to RelacionesVisible, the same
                // order the mouse-down handler uses; when fewer rectangles exist, only those
                // circles are drawn.
                bool[] states = { c.KeypointsVisible, c.RelacionesVisible };
                for (int i = 0; i < Math.Min(radioButtonBounds.Count, states.Length); i++)
                    DrawRadioButton(graphics, radioButtonBounds[i], states[i]);
            }
        }

        private void DrawRadioButton(Graphics graphics, RectangleF bounds, bool state)
        {
            using (SolidBrush whiteBrush = new SolidBrush(Color.White))
            using (Pen blackPen = new Pen(Color.Black, 1))
            using (SolidBrush blackBrush = new SolidBrush(Color.Black))
            {
                graphics.FillEllipse(whiteBrush, bounds);
                graphics.DrawEllipse(blackPen, bounds);
                // The filled dot is inset 2.5 units on every side, so a 12-unit circle gets a
                // 7-unit dot.
                if (state)
                    graphics.FillEllipse(blackBrush, new RectangleF(
                        bounds.X + 2.5f, bounds.Y + 2.5f,
                        bounds.Width - 5f, bounds.Height - 5f));
            }
        }

        #region Hit detection for clicks and hover

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Non-left clicks, and owners of another type, fall through to the base handler.
            if (e.Button != System.Windows.Forms.MouseButtons.Left) return base.RespondToMouseDown(sender, e);
            if (!(Owner is SDI_KPComponent comp)) return base.RespondToMouseDown(sender, e);

            for (int i = 0; i < radioButtonBounds.Count && i < 2; i++)
            {
                // The hit area pads each circle by 3 units per side, turning a 12 by 12 circle
                // into an 18 by 18 target; RespondToMouseMove uses the same padding.
                RectangleF area = new RectangleF(
                    radioButtonBounds[i].X - 3f, radioButtonBounds[i].Y - 3f,
                    radioButtonBounds[i].Width + 6f, radioButtonBounds[i].Height + 6f);

                if (area.Contains(e.CanvasLocation))
                {
                    // Toggle the appropriate visibility flag
                    if (i == 0) comp.KeypointsVisible = !comp.KeypointsVisible;
                    else comp.RelacionesVisible = !comp.RelacionesVisible;

                    sender.Refresh();
                    // The viewport redraw goes through RhinoDoc.ActiveDoc, so it targets whichever
                    // Rhino document is currently active.
                    RhinoDoc.ActiveDoc.Views.Redraw(); // Refresh viewport
                    return GH_ObjectResponse.Handled;
                }
            }

            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Unlike the mouse-down handler, this check covers every stored rectangle and ignores
            // both the owner's type and the mouse button.
            bool overTarget = radioButtonBounds.Any(b => new RectangleF(
                b.X - 3f, b.Y - 3f, b.Width + 6f, b.Height + 6f).Contains(e.CanvasLocation));

            if (overTarget)
            {
                // Returning Handled here stops the base handler from processing this move while
                // the pointer is over a circle.
                sender.Cursor = System.Windows.Forms.Cursors.Hand;
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseMove(sender, e);
        }

        #endregion
    }
}
