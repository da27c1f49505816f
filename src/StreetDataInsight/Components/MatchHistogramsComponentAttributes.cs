/*
 * Draws a Grasshopper component as a 180-pixel square preview that compares two bitmaps side by
 * side, split by a vertical divider the user can drag. Layout fixes the square and lets the base
 * class place parameters around it. Render reads the owner's two preview bitmaps and its
 * SliderValue, a fraction of the square's width, to choose where the left (original) image stops
 * and the right (processed) image starts. Mouse down hit-tests the divider's line or handle and
 * starts a drag; mouse move writes the clamped cursor fraction back to SliderValue and repaints;
 * mouse up ends the drag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace StreetDataInsight;

public class MatchHistogramsComponentAttributes : GH_ComponentAttributes
{
  /// <summary>
  /// Used both to draw the handle and to hit-test it, where 5 extra pixels of tolerance are added.
  /// </summary>
  private const float CIRCLE_RADIUS = 4f; // Radius of the slider handle
  /// <summary>
  /// Set by a mouse-down that hits the divider and cleared on mouse-up; while true, mouse moves
  /// move the divider.
  /// </summary>
  private bool _draggingSlider;
  private float _sliderStartX; // Remember where the drag started

  public MatchHistogramsComponentAttributes(HistogramMatcher owner)
    : base(owner) { }

  protected override void Layout()
  {
    // Snaps the pivot to whole-pixel coordinates so the fixed-size square and its border sit on
    // pixel boundaries.
    Pivot = GH_Convert.ToPoint(Pivot);

    // Create a square bounds for the histogram preview
    m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, 180, 180);

    // Let Grasshopper calculate where the input/output params should go
    LayoutInputParams(Owner, m_innerBounds);
    LayoutOutputParams(Owner, m_innerBounds);

    // Build the final bounding box from m_innerBounds plus parameters
    Bounds = LayoutBounds(Owner, m_innerBounds);
  }

  protected override void Render(
    GH_Canvas canvas,
    Graphics graphics,
    GH_CanvasChannel channel
  )
  {
    // Wires and other channels get only the default drawing; the preview and divider are painted
    // on the Objects channel alone.
    if (channel != GH_CanvasChannel.Objects)
    {
      base.Render(canvas, graphics, channel);
      return;
    }

    // The base draws the component body and parameters first so the preview is painted on top of
    // them.
    base.Render(canvas, graphics, channel);

    var boundsRect = GH_Convert.ToRectangle(
      m_innerBounds
    );

    // Image content is skipped once the canvas is zoomed out far enough for ZoomFadeLow to reach
    // 0; the border and divider below are still drawn.
    if (GH_Canvas.ZoomFadeLow > 0)
    {
      var innerRect = boundsRect;
      // Shrinks each side by 3 pixels, so a 180x180 square gives a 174x174 drawing area.
      innerRect.Inflate(-3, -3);

      graphics.FillRectangle(Brushes.White, innerRect);

      if (Owner is HistogramMatcher matcher)
      {
        var originalBitmap = matcher.GetPreviewBitmap();
        var processedBitmap = matcher.GetProcessedPreviewBitmap();

        // The split view needs both bitmaps; with only one, the else branch shows the original
        // alone.
        if (originalBitmap != null && processedBitmap != null)
        {
          // Calculate scaled dimensions to fit in preview area while maintaining aspect ratio
          int previewWidth = innerRect.Width;
          int previewHeight = innerRect.Height;

          // Calculate scale to fit the image within the preview area
          float scaleX = (float)previewWidth / originalBitmap.Width;
          float scaleY = (float)previewHeight / originalBitmap.Height;
          // The smaller scale keeps the whole image visible. For example, a 348x174 bitmap in
          // 174x174 gives scales 0.5 and 1, so it is drawn at 174x87, centred 43.5 pixels below
          // the top.
          float scale = Math.Min(scaleX, scaleY);

          // Calculate the actual size of the scaled image
          float scaledWidth = originalBitmap.Width * scale;
          float scaledHeight = originalBitmap.Height * scale;

          // Center the image in the preview area
          float offsetX = innerRect.Left + (innerRect.Width - scaledWidth) / 2;
          float offsetY = innerRect.Top + (innerRect.Height - scaledHeight) / 2;

          var scaledImageRect = new RectangleF(offsetX, offsetY, scaledWidth, scaledHeight);

          // Calculate slider position from the current slider value
          float sliderX = boundsRect.Left + boundsRect.Width * (float)matcher.SliderValue;

          // Calculate where the slider position falls relative to the scaled image
          float dividerOnImage = sliderX - scaledImageRect.Left;

          graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

          // Draw original image on the left side of the slider (if there's any visible part)
          if (dividerOnImage > 0)
          {
            var leftRect = new RectangleF(
              scaledImageRect.Left,
              scaledImageRect.Top,
              Math.Min(dividerOnImage, scaledImageRect.Width),
              scaledImageRect.Height
            );

            graphics.SetClip(leftRect);
            // The whole image is drawn into the same rectangle and only clipped, so the two halves
            // line up pixel for pixel at the divider.
            graphics.DrawImage(originalBitmap, scaledImageRect);
            graphics.ResetClip();
          }

          // Draw processed image on the right side of the slider (if there's any visible part)
          if (dividerOnImage < scaledImageRect.Width)
          {
            var rightRect = new RectangleF(
              scaledImageRect.Left + dividerOnImage,
              scaledImageRect.Top,
              scaledImageRect.Width - dividerOnImage,
              scaledImageRect.Height
            );

            graphics.SetClip(rightRect);
            graphics.DrawImage(processedBitmap, scaledImageRect);
            graphics.ResetClip();
          }

          // Add ORIGINAL and MATCHED labels
          using (var labelFont = new Font("Arial", 8, FontStyle.Bold))
          using (var labelBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
          using (var textBrush = new SolidBrush(Color.FromArgb(220, 255, 255, 255)))
          {
            // ORIGINAL label (top left)
            string originalText = "ORIGINAL";
            SizeF originalTextSize = graphics.MeasureString(originalText, labelFont);
            PointF originalTextPos = new PointF(innerRect.Left + 5, innerRect.Top + 5);
            RectangleF originalLabelBg = new RectangleF(
              originalTextPos.X - 2, originalTextPos.Y - 2,
              originalTextSize.Width + 4, originalTextSize.Height + 4
            );

            // Hidden as soon as the divider reaches the label's right edge, so the label never
            // covers the split.
            if (sliderX > originalLabelBg.Right) // Only show when divider is not over the label
            {
              graphics.FillRectangle(labelBrush, originalLabelBg);
              graphics.DrawString(originalText, labelFont, textBrush, originalTextPos);
            }

            // MATCHED label (top right)
            string matchedText = "MATCHED";
            SizeF matchedTextSize = graphics.MeasureString(matchedText, labelFont);
            PointF matchedTextPos = new PointF(innerRect.Right - matchedTextSize.Width - 5, innerRect.Top + 5);
            RectangleF matchedLabelBg = new RectangleF(
              matchedTextPos.X - 2, matchedTextPos.Y - 2,
              matchedTextSize.Width + 4, matchedTextSize.Height + 4
            );

            // Mirrors the ORIGINAL test: shown only while the divider is left of the label
            // background.
            if (sliderX < matchedLabelBg.Left) // Only show when divider is not over the label
            {
              graphics.FillRectangle(labelBrush, matchedLabelBg);
              graphics.DrawString(matchedText, labelFont, textBrush, matchedTextPos);
            }
          }
        }
        else
        {
          if (originalBitmap != null)
          {
            var originalImg = originalBitmap;
            // This branch fits the image into an area 3 pixels smaller again, but still centres it
            // on the full inset rectangle.
            int previewWidth = innerRect.Width - 3;
            int previewHeight = innerRect.Height - 3;

            float scaleX = (float)previewWidth / originalImg.Width;
            float scaleY = (float)previewHeight / originalImg.Height;

            float scale = Math.Min(scaleX, scaleY);

            float scaledWidth = originalImg.Width * scale;
            float scaledHeight = originalImg.Height * scale;

            float offsetX = innerRect.Left + (innerRect.Width - scaledWidth) / 2;
            float offsetY = innerRect.Top + (innerRect.Height - scaledHeight) / 2;

            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(
              originalImg,
              new RectangleF(offsetX, offsetY, scaledWidth, scaledHeight)
            );
          }
          else
          {
            // With no bitmap at all, centred placeholder text marks the empty preview.
            var iconLocation = new Point(
              innerRect.Left + innerRect.Width / 2,
              innerRect.Top + innerRect.Height / 2
            );

            if (canvas.Viewport.Zoom == 1f)
              iconLocation.Offset(0, 1);

            GH_GraphicsUtil.RenderCenteredText(
              graphics,
              "Preview",
              GH_FontServer.ConsoleAdjusted,
              Color.Gray,
              iconLocation
            );
          }
        }
      }

      GH_GraphicsUtil.ShadowRectangle(graphics, boundsRect, 10, 50);
    }

    // The border is drawn at every zoom level, outside the fade test above.
    graphics.DrawRectangle(Pens.Black, boundsRect);

    if (Owner is HistogramMatcher owner)
    {
      // Uses the same formula as the hit test in RespondToMouseDown, so the drawn divider and its
      // clickable area coincide.
      float sliderX = boundsRect.Left + boundsRect.Width * (float)owner.SliderValue;
      float topY = boundsRect.Top;
      float bottomY = boundsRect.Bottom;

      float leaperY = boundsRect.Top + boundsRect.Height / 2f;

      using (var pen = new Pen(Color.Black, 1f))
      {

        // The line is split into two segments with a gap the height of the handle, so it does not
        // cross the circle.
        graphics.DrawLine(
          pen,
          sliderX, topY,
          sliderX, leaperY - CIRCLE_RADIUS
        );

        graphics.DrawLine(
          pen,
          sliderX, leaperY + CIRCLE_RADIUS,
          sliderX, bottomY
        );
      }

      using (var circlePen = new Pen(Color.Black, 2f))
      using (var circleBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 255)))
      {
        // Filled white before the outline so the image underneath does not show through the
        // handle.
        graphics.FillEllipse(circleBrush,
          sliderX - CIRCLE_RADIUS,
          leaperY - CIRCLE_RADIUS,
          CIRCLE_RADIUS * 2,
          CIRCLE_RADIUS * 2
        );
        graphics.DrawEllipse(circlePen,
          sliderX - CIRCLE_RADIUS,
          leaperY - CIRCLE_RADIUS,
          CIRCLE_RADIUS * 2,
          CIRCLE_RADIUS * 2
        );
      }
    }

    // A white overlay with alpha 255 minus ZoomFadeLow fades the whole box out as the canvas zooms
    // out; at 255 nothing is drawn.
    if (GH_Canvas.ZoomFadeLow < 255)
    {
      Brush fade = new SolidBrush(
        Color.FromArgb(255 - GH_Canvas.ZoomFadeLow, Color.White)
      );
      graphics.FillRectangle(fade, boundsRect);
      fade.Dispose();
    }
  }


  public override GH_ObjectResponse RespondToMouseDown(
    GH_Canvas sender,
    GH_CanvasMouseEvent e
  )
  {
    if (e.Button == MouseButtons.Left)
    {
      if (Owner is HistogramMatcher owner)
      {
        var r = GH_Convert.ToRectangle(
          m_innerBounds
        );
        float sliderX = r.Left + r.Width * (float)owner.SliderValue;

        float circleCenterY = r.Top + r.Height / 2f;

        float dx = e.CanvasLocation.X - sliderX;
        float dy = e.CanvasLocation.Y - circleCenterY;

        // A click counts as on the handle within CIRCLE_RADIUS + 5, that is 9 pixels, of its
        // centre.
        bool inCircle = (float)Math.Sqrt(dx * dx + dy * dy) <= CIRCLE_RADIUS + 5;
        // A click also counts if it is within 5 pixels horizontally of the divider anywhere along
        // the square's height.
        bool onLine = Math.Abs(e.CanvasLocation.X - sliderX) <= 5 &&
                      (e.CanvasLocation.Y >= r.Top && e.CanvasLocation.Y <= r.Bottom);

        if (inCircle || onLine)
        {
          _draggingSlider = true;
          _sliderStartX = e.CanvasLocation.X;

          // Capture makes the canvas send the following moves and the mouse-up to this object,
          // even when the cursor leaves it.
          return GH_ObjectResponse.Capture;
        }
      }
    }

    // Clicks that miss the divider, and other buttons, keep the default selection and dragging
    // behaviour.
    return base.RespondToMouseDown(sender, e);
  }

  public override GH_ObjectResponse RespondToMouseMove(
    GH_Canvas sender,
    GH_CanvasMouseEvent e
  )
  {
    if (_draggingSlider)
    {
      if (Owner is HistogramMatcher owner)
      {
        var r = GH_Convert.ToRectangle(
          m_innerBounds
        );

        // Converts the cursor to a fraction of the square's width; for example, a cursor 45 pixels
        // right of a 180-wide square gives 0.25.
        float t = (e.CanvasLocation.X - r.Left) / r.Width;
        // Clamps the fraction so dragging past either edge pins the divider at 0 or 1 instead of
        // moving it outside the preview.
        t = Math.Max(0, Math.Min(1, t));
        owner.SliderValue = t;

        // Forces a repaint so Render draws the divider at its new position while the drag is still
        // going.
        sender.Invalidate();
        return GH_ObjectResponse.Handled;
      }
    }

    return base.RespondToMouseMove(sender, e);
  }

  public override GH_ObjectResponse RespondToMouseUp(
    GH_Canvas sender,
    GH_CanvasMouseEvent e
  )
  {
    if (_draggingSlider)
    {
      _draggingSlider = false;
      // Release hands mouse capture back to the canvas so later clicks go to other objects again.
      return GH_ObjectResponse.Release;
    }

    return base.RespondToMouseUp(sender, e);
  }
}
