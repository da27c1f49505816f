using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System.Drawing;
using System.Windows.Forms;

namespace ProyeccionGnomonica
{
    /// <summary>
    /// Handles the rendering of the component on the Grasshopper canvas.
    /// This class is responsible for defining the component's appearance and layout.
    /// It extends the standard component attributes and adds methods to draw
    /// a preview image directly onto the component's surface.
    /// </summary>
    public class StreetDataInsightPGAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StreetDataInsightPGAttributes"/> class.
        /// </summary>
        /// <param name="owner">The component that owns these attributes.</param>
        public StreetDataInsightPGAttributes(CustomGnomonic owner) : base(owner)
        {
        }

        // Defines the layout of the component on the canvas.
        protected override void Layout()
        {
            // Snap the pivot of the component to whole pixels.
            Pivot = GH_Convert.ToPoint(Pivot);

            // The inner bounds define the size of the central preview area of the component.
            // The component automatically adjusts its total size based on these bounds,
            // plus the space required for its input and output parameters.
            m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, 180, 180);

            // Standard layout calculations for the component's inputs and outputs.
            LayoutInputParams(base.Owner, m_innerBounds);
            LayoutOutputParams(base.Owner, m_innerBounds);
            // Computed after the parameters are laid out, so the bounds include their grips.
            Bounds = LayoutBounds(base.Owner, m_innerBounds);
        }

        // Renders the component on the canvas.
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Only render custom graphics on the object layer.
            if (channel != GH_CanvasChannel.Objects)
            {
                // Other channels, such as wires, get only the default drawing.
                base.Render(canvas, graphics, channel);
                return;
            }

            // First, let the base class render the default appearance for this channel.
            base.Render(canvas, graphics, channel);

            // This integer rectangle is the full area. The shadow, fade overlay and border use it,
            // while the image and text use the inset copy.
            Rectangle rec = GH_Convert.ToRectangle(m_innerBounds);

            // Render the preview content if zoom level is high enough to see it.
            if (GH_Canvas.ZoomFadeLow > 0)
            {
                Rectangle innerBounds = rec;
                // Shrinks each side by 3 px, so the 180×180 area becomes 174×174, leaving a margin
                // inside the border.
                innerBounds.Inflate(-3, -3); // Inset the drawing area slightly.

                // Draw a white background for the preview.
                graphics.FillRectangle(Brushes.White, innerBounds);

                // Draw the actual preview image if it exists.
                var comp = Owner as CustomGnomonic;
                // A null Owner cast or a missing bitmap both fall through to the placeholder text.
                var img = comp?.GetPreviewBitmap();
                if (img != null)
                {
                    // The bitmap is scaled to fill the inset rectangle.
                    graphics.DrawImage(img, innerBounds);
                }
                else
                {
                    // Draw a placeholder text if no image is available.
                    var center = new Point(innerBounds.Left + innerBounds.Width / 2, innerBounds.Top + innerBounds.Height / 2);

                    // The one-pixel text nudge applies only at exactly 100% zoom. Every other zoom
                    // level draws the text at the true center.
                    if (canvas.Viewport.Zoom == 1.0f)
                    {
                        center.Offset(0, 1); // Font offset fix.
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, center);
                    }
                    else
                    {
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, center);
                    }
                }

                // Add a shadow effect around the preview area.
                GH_GraphicsUtil.ShadowRectangle(graphics, rec, 10, 50);
            }

            // Render a white "fade" overlay when zoomed out.
            if (GH_Canvas.ZoomFadeLow < 255)
            {
                // Overlay opacity rises as ZoomFadeLow falls. For example, 200 gives alpha 55 (a
                // light wash), and 0 gives alpha 255, which hides the preview completely. At 255
                // this block is skipped.
                Brush vis = new SolidBrush(Color.FromArgb(255 - GH_Canvas.ZoomFadeLow, Color.White));
                graphics.FillRectangle(vis, rec);
                vis.Dispose();
            }

            // Draw the final border for the preview area.
            graphics.DrawRectangle(Pens.Black, rec);
        }
    }
}
