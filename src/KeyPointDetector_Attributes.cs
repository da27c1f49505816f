/*
 * Custom canvas layout and mouse handling for the KeypointDetector component. A column of two
 * radio-style buttons sits next to the first two outputs and toggles the owner's KeypointsVisible
 * and RelacionesVisible flags. Layout computes the button rectangles after the parameters are
 * placed, and Render and the mouse handlers reuse those stored rectangles. Because of this, Layout
 * must run before drawing or hit testing. Buttons are hidden and unclickable when the canvas is
 * zoomed far out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;

namespace StreetDataInsight
{
    public class KeyPointDetectorAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// One rectangle per drawn button in output order: index 0 belongs to KeypointsVisible and
        /// index 1 to RelacionesVisible.
        /// </summary>
        private List<RectangleF> radioButtonBounds = new List<RectangleF>();
        
        public KeyPointDetectorAttributes(KeypointDetector owner) : base(owner)
        {
        }
        
        private bool IsSkeletonMode(GH_Canvas canvas)
        {
            // Zoomed far out (below 0.5) or with the zoom fade fully down, buttons are neither
            // drawn nor clickable.
            return canvas.Viewport.Zoom < 0.5f || GH_Canvas.ZoomFadeLow == 0;
        }
        
        protected override void Layout()
        {
            
            // Snaps the pivot to whole pixels so the custom rectangles line up with the parameter
            // grips.
            Pivot = GH_Convert.ToPoint(Pivot);
            
            
            // Fixed 45 by 164 body, shifted 10 units left of the pivot. The height sets the room
            // given to the parameter rows.
            m_innerBounds = new RectangleF(Pivot.X - 10, Pivot.Y, 45, 164);
            
            
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            

            // Must follow LayoutOutputParams, because the buttons are positioned from the output
            // parameters' bounds computed there.
            LayoutRadioButtons();
            
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }
        
        private void LayoutRadioButtons()
        {
            // Each 12 by 12 button is centred vertically on its output row and inset 4 units from
            // the body's right edge (Right - 16 + 12). Only the first two outputs get one.
            radioButtonBounds = Owner.Params.Output.Take(2)
                .Where(p => p.Attributes != null)
                .Select(p => {
                    var outputBounds = p.Attributes.Bounds;
                    return new RectangleF(
                        m_innerBounds.Right - 16, 
                        outputBounds.Y + (outputBounds.Height / 2) - 6, 
                        12, 
                        12
                    );
                }).ToList();
        }

     
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            
            if (channel != GH_CanvasChannel.Objects) return;
            
            var keypointDetector = Owner as KeypointDetector;
            if (keypointDetector == null) return;
            
            // Used as the alpha of all button colours, so the buttons fade with the rest of the
            // canvas.
            int alpha = GH_Canvas.ZoomFadeLow;
            if (IsSkeletonMode(canvas)) return;
            
            
            bool[] states = { 
                keypointDetector.KeypointsVisible, 
                keypointDetector.RelacionesVisible 
            };
            
            // Bounded by both counts, so missing rectangles or extra states never index out of
            // range.
            for (int i = 0; i < Math.Min(radioButtonBounds.Count, states.Length); i++)
            {
                DrawRadioButton(graphics, radioButtonBounds[i], states[i], alpha);
            }
        }
        
        private void DrawRadioButton(Graphics graphics, RectangleF bounds, bool state, int alpha)
        {
            using (var brushW = new SolidBrush(Color.FromArgb(alpha, Color.White)))
            using (var penBk = new Pen(Color.FromArgb(alpha, Color.Black), 1f))
            using (var brushBk = new SolidBrush(Color.FromArgb(alpha, Color.Black)))
            {
                
                graphics.FillEllipse(brushW, bounds);
                
                graphics.DrawEllipse(penBk, bounds);

                
                if (state)
                {
                    // Inset 2.5 on every side, so a 12 by 12 button gets a 7 by 7 filled dot when
                    // its flag is on.
                    graphics.FillEllipse(brushBk, new RectangleF(
                        bounds.X + 2.5f, 
                        bounds.Y + 2.5f, 
                        bounds.Width - 5, 
                        bounds.Height - 5
                    ));
                }
            }
        }
        
        
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return base.RespondToMouseDown(sender, e);

            if (IsSkeletonMode(sender))
                return base.RespondToMouseDown(sender, e);

            var keypointDetector = Owner as KeypointDetector;
            if (keypointDetector == null) 
                return base.RespondToMouseDown(sender, e);
            
            // Besides the two-button cap, the click target is padded 3 units each side (18 by 18
            // for a 12 by 12 button) for easier hits.
            for (int i = 0; i < radioButtonBounds.Count && i < 2; i++)
            {
                var hitBounds = new RectangleF(
                    radioButtonBounds[i].X - 3, 
                    radioButtonBounds[i].Y - 3, 
                    radioButtonBounds[i].Width + 6, 
                    radioButtonBounds[i].Height + 6
                );
                
                if (hitBounds.Contains(e.CanvasLocation))
                {
                    if (i == 0)
                    {
                        // Recording the undo event before the toggle lets Undo restore the
                        // previous flag value.
                        Owner.RecordUndoEvent("Toggle KeypointsVisible");
                        keypointDetector.KeypointsVisible = !keypointDetector.KeypointsVisible;
                    }
                    else
                    {
                        Owner.RecordUndoEvent("Toggle RelacionesVisible");
                        keypointDetector.RelacionesVisible = !keypointDetector.RelacionesVisible;
                    }
                    
                    // Recomputes the component with the new flag, repaints the canvas so the dot
                    // updates, and redraws Rhino views for any preview change.
                    Owner.ExpireSolution(true);
                    sender.Refresh();
                    Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
                    
                    return GH_ObjectResponse.Handled; 
                }
            }
            
            return base.RespondToMouseDown(sender, e);
        }
        
        
        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Uses the same 3-unit padding as clicks but does not check zoom or mouse button, so
            // the hand cursor can also show at skeleton zoom.
            var isHovering = radioButtonBounds.Any(b =>
                new RectangleF(b.X - 3, b.Y - 3, b.Width + 6, b.Height + 6)
                    .Contains(e.CanvasLocation));

            if (isHovering)
            {
                sender.Cursor = System.Windows.Forms.Cursors.Hand;
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseMove(sender, e);
        }
    }
}
