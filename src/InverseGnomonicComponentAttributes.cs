/*
 * Draws a component body of fixed size that shows a preview bitmap taken from its InverseGnomonic
 * owner. Layout places the inputs and outputs around a 300 by 150 box at the pivot. Render lets
 * the base class draw the normal parts, then fills that box with the bitmap or a grey "Preview"
 * label, adds a shadow and a fading white cover, and outlines it in black.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace StreetDataInsight
{
    public class InverseGnomonicComponentAttributes : GH_ComponentAttributes
    {
        public InverseGnomonicComponentAttributes(InverseGnomonic owner) : base(owner) { }

        protected override void Layout()
        {
            Pivot = GH_Convert.ToPoint(Pivot);
            // The pivot is rounded to whole pixels first so the box edges fall on pixel
            // boundaries; the box size never depends on how many parameters there are.
            m_innerBounds = new RectangleF((float)Pivot.X, (float)Pivot.Y, 300f, 150f);

            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);

            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Every channel except Objects, such as wires, is drawn only by the base class.
            if (channel != GH_CanvasChannel.Objects)
            {
                base.Render(canvas, graphics, channel);
                return;
            }

            // 官方驅動 Wires 與左方渲染
            base.Render(canvas, graphics, channel);

            Rectangle rectangle = GH_Convert.ToRectangle(m_innerBounds);

            // ZoomFadeLow runs from 0 to 255; the preview and shadow are drawn only when it is
            // above 0.
            if (GH_Canvas.ZoomFadeLow > 0)
            {
                Rectangle rectangle2 = rectangle;
                // Shrinking by 3 px on every side turns 300x150 into 294x144, which leaves a
                // margin inside the black outline.
                rectangle2.Inflate(-3, -3);
                graphics.FillRectangle(Brushes.White, rectangle2);

                InverseGnomonic igOwner = Owner as InverseGnomonic;
                Bitmap bitmap = igOwner?.GetPreviewBitmap();

                if (bitmap != null)
                {
                    graphics.DrawImage(bitmap, rectangle2);
                }
                else
                {
                    Point point = new Point(
                        rectangle2.Left + rectangle2.Width / 2,
                        rectangle2.Top + rectangle2.Height / 2
                    );

                    // At exactly 100% zoom the label is moved down one pixel.
                    if (canvas.Viewport.Zoom == 1.0f)
                    {
                        point.Offset(0, 1);
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, point);
                    }
                    else
                    {
                        GH_GraphicsUtil.RenderCenteredText(graphics, "Preview", GH_FontServer.ConsoleAdjusted, Color.Gray, point);
                    }
                }

                GH_GraphicsUtil.ShadowRectangle(graphics, rectangle, 10, 50);
            }

            if (GH_Canvas.ZoomFadeLow < 255)
            {
                // The alpha is 255 minus the fade, so a fade of 55 gives a white cover with alpha
                // 200 that hides most of the preview, and a fade of 0 hides it completely.
                Brush brush = new SolidBrush(Color.FromArgb(255 - GH_Canvas.ZoomFadeLow, Color.White));
                graphics.FillRectangle(brush, rectangle);
                brush.Dispose();
            }

            graphics.DrawRectangle(Pens.Black, rectangle);
        }
    }
}
