/*
 * Draws a Grasshopper component as a fixed 180 by 180 square, with its inputs and outputs placed
 * around it. Inside the square it shows the owner's preview bitmap, or a gray "Preview" label when
 * there is none. Layout sets the square that Render later paints, and at low zoom a white overlay
 * fades the picture out.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using OpenCvSharp.ImgHash;
using Rhino;
using Rhino.Geometry;
using System.Drawing;
using System.Linq;
using Point = System.Drawing.Point;

namespace StreetDataInsight
{
    public class CustomGnomonicAttributes : Grasshopper.Kernel.Attributes.GH_ComponentAttributes
    {
        public CustomGnomonicAttributes(CustomGnomonic owner)
            : base(owner)
        {
        }

        protected override void Layout()
        {
            // Rounds the pivot to whole pixels so the square lines up with the integer rectangle
            // that Render draws.
            Pivot = GH_Convert.ToPoint(Pivot);
            m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, 180, 180);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Every channel except Objects, such as wires, is drawn by the base class alone.
            if (channel != GH_CanvasChannel.Objects)
            {
                base.Render(canvas, graphics, channel);
                return;
            }

            base.Render(canvas, graphics, channel);
            var r = GH_Convert.ToRectangle(m_innerBounds);
            // ZoomFadeLow runs from 0 to 255, and at 0 the whole preview block is skipped.
            if (GH_Canvas.ZoomFadeLow > 0)
            {
                var r2 = r;
                // Insets three pixels on each side, so a 180 square becomes 174.
                r2.Inflate(-3, -3);
                graphics.FillRectangle(Brushes.White, r2);

                // Get the bitmap from the owner
                var owner = Owner as CustomGnomonic;
                var bitmap = owner?.GetPreviewBitmap();

                if (bitmap != null)
                {
                    graphics.DrawImage(bitmap, r2);
                }
                else
                {
                    var point = new Point(r2.Left + r2.Width / 2, r2.Top + r2.Height / 2);
                    if (canvas.Viewport.Zoom == 1f)
                    {
                        // At exactly 100% zoom the label is drawn one pixel lower.
                        point.Offset(0, 1);
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, point);
                    }
                    else
                    {
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, point);
                    }
                }
                GH_GraphicsUtil.ShadowRectangle(graphics, r, 10, 50);
            }

            if (GH_Canvas.ZoomFadeLow < 255)
            {
                // Alpha is 255 minus the fade, so a fade of 100 gives a white layer with alpha 155
                // over the preview.
                Brush brush = new SolidBrush(Color.FromArgb(255 - GH_Canvas.ZoomFadeLow, Color.White));
                graphics.FillRectangle(brush, r);
                brush.Dispose();
            }
            // The outline is drawn last so it stays above the fading overlay.
            graphics.DrawRectangle(Pens.Black, r);
        }
    }
}
