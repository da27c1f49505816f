using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace StreetDataInsight
{
    /// <summary>
    /// Custom attributes for EdgesDetector component that render a preview image
    /// inside a 180x180 pixel rectangle in the Grasshopper canvas.
    /// </summary>
    public class EdgesDetectorComponentAttributes : GH_ComponentAttributes
    {
        public EdgesDetectorComponentAttributes(EdgesDetector owner) : base(owner) { }

        /// <summary>
        /// The inner bounds are fixed at 180x180 whatever the image size. The preview bitmap is
        /// fitted to that box.
        /// </summary>
        protected override void Layout()
        {
            // Snap the pivot to whole pixels
            Pivot = GH_Convert.ToPoint(Pivot);

            // Define the preview rectangle (180x180 pixels)
            m_innerBounds = new RectangleF(
                Pivot.X,
                Pivot.Y,
                180, 180);

            // Arrange parameters around the preview and update component bounds
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            // Bounds must be set after both parameter sides are laid out, because LayoutBounds
            // grows the box to include them.
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // The preview is only drawn on the Objects channel. Drawing it on other channels would
            // paint it over wires or under the component body.
            if (channel == GH_CanvasChannel.Objects)
            {
                // Render the component base first
                base.Render(canvas, graphics, channel);

                // Convert inner bounds to rectangle for preview
                Rectangle previewRect = GH_Convert.ToRectangle(m_innerBounds);
                
                // Draw preview only when zoomed in enough
                if (GH_Canvas.ZoomFadeLow > 0)
                {
                    // Draw fill background
                    Rectangle fillRect = previewRect;
                    // A 3 px inset leaves 174x174, so a 180 px preview is drawn at about 0.967
                    // scale.
                    fillRect.Inflate(-3, -3);
                    graphics.FillRectangle(Brushes.White, fillRect);

                    // Get the EdgesDetector component to access preview
                    EdgesDetector component = Owner as EdgesDetector;
                    if (component != null)
                    {
                        // May be null before the first image loads or after an unreadable path,
                        // which shows the placeholder text.
                        Bitmap processedPreviewBitmap = component.GetProcessedPreviewBitmap();
                        if (processedPreviewBitmap != null)
                        {
                            // Calculate scaling to fit within preview rectangle 
                            // (bitmap is already scaled to 180x180 max, so this should fit perfectly)
                            var availableWidth = fillRect.Width;
                            var availableHeight = fillRect.Height;
                            var scaleX = (float)availableWidth / processedPreviewBitmap.Width;
                            var scaleY = (float)availableHeight / processedPreviewBitmap.Height;
                            // The smaller ratio keeps the aspect ratio. A 180x101 bitmap becomes
                            // about 174x98 and is centred vertically.
                            var scale = Math.Min(scaleX, scaleY);

                            var scaledWidth = processedPreviewBitmap.Width * scale;
                            var scaledHeight = processedPreviewBitmap.Height * scale;

                            // Center the preview image
                            var drawX = fillRect.Left + (fillRect.Width - scaledWidth) / 2;
                            var drawY = fillRect.Top + (fillRect.Height - scaledHeight) / 2;

                            var destinationRect = new RectangleF(
                                drawX,
                                drawY,
                                scaledWidth,
                                scaledHeight);

                            // Set high quality rendering
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.DrawImage(processedPreviewBitmap, destinationRect);
                        }
                        else
                        {
                            // Draw placeholder text when no processed preview available
                            var centerPoint = new Point(
                                fillRect.Left + fillRect.Width / 2,
                                fillRect.Top + fillRect.Height / 2);
                            
                            // This 1 px shift is applied only at zoom 1.
                            if (canvas.Viewport.Zoom == 1f)
                            {
                                centerPoint.Offset(0, 1);
                            }
                            
                            GH_GraphicsUtil.RenderCenteredText(
                                graphics,
                                "Preview",
                                GH_FontServer.ConsoleAdjusted,
                                Color.Gray,
                                centerPoint);
                        }
                    }

                    // Draw shadow and border around preview
                    GH_GraphicsUtil.ShadowRectangle(graphics, previewRect, 10, 50);
                }

                // Draw border
                graphics.DrawRectangle(Pens.Black, previewRect);

                // Apply zoom fade overlay
                if (GH_Canvas.ZoomFadeLow < 255)
                {
                    // ZoomFadeLow drops toward 0 as the canvas zooms out. The white wash becomes
                    // opaque then, hiding the preview, which is not drawn at 0.
                    Brush fadeBrush = new SolidBrush(Color.FromArgb(255 - GH_Canvas.ZoomFadeLow, Color.White));
                    graphics.FillRectangle(fadeBrush, previewRect);
                    fadeBrush.Dispose();
                }
            }
            else
            {
                base.Render(canvas, graphics, channel);
            }
        }
    }
}
