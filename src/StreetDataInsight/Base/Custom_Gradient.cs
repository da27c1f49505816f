using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel;
using Rhino.PlugIns;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StreetDataInsight
{
  public class CustomGradientAttributes : Grasshopper.Kernel.Attributes.GH_ComponentAttributes
  {
    // Drag states for the custom gradient
    private bool draggingGrip = false;
    private bool draggingNewGrip = false;
    private int activeGripIndex = -1;

    /// <summary>
    /// Constructor, receives a reference to our custom component.
    /// </summary>
    public CustomGradientAttributes(DepthMapDecoder owner) : base(owner) { }

    /// <summary>Expose if we are dragging in preview for the main component to skip setting input.</summary>
    public bool IsDragging => draggingGrip || draggingNewGrip;

    /// <summary>Return the typed owner component.</summary>
    private DepthMapDecoder OwnerComponent => (DepthMapDecoder)Owner;

    protected override void Layout()
    {
      // Ensure pivot is a whole number (avoid drifting)
      Pivot = GH_Convert.ToPoint(Pivot);

      // ===== Overall component =====
      int componentHeight = 174 / 2 + 6 + 3 + 60; 
      m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, (float)180f, (float)componentHeight);

      // Layout parameters (inputs/outputs) as usual
      LayoutInputParams(Owner, m_innerBounds);
      LayoutOutputParams(Owner, m_innerBounds);

      // Compute final bounds
      Bounds = LayoutBounds(Owner, m_innerBounds);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
      if (channel != GH_CanvasChannel.Objects)
      {
        base.Render(canvas, graphics, channel);
        return;
      }

      base.Render(canvas, graphics, channel);

      // Inner bounds => top => preview, bottom => gradient
      Rectangle innerBox = GH_Convert.ToRectangle(m_innerBounds);
      int halfHeight = (innerBox.Width - 6) / 2 + 6;

      // top area
      Rectangle previewRect = new Rectangle(innerBox.Left, innerBox.Top, innerBox.Width, halfHeight);

      // bottom area with some gap
      Rectangle gradientRect = new Rectangle(innerBox.Left, previewRect.Bottom + 3, innerBox.Width, innerBox.Height - 3 - halfHeight);

      // 1) Draw the preview image into previewRect
      if (OwnerComponent.previewImage != null
        && GH_Canvas.ZoomFadeLow > 0)
      {
        Rectangle drawArea = previewRect;

        // Draw with a little padding
        drawArea.Inflate(-3, -3);
        graphics.FillRectangle(Brushes.White, drawArea);

        // Stretch the image over the area
        int w = drawArea.Width;
        int h = drawArea.Height;

        // draws the image in the bounding area
        graphics.DrawImage(OwnerComponent.previewImage, drawArea.Left, drawArea.Top, w, h);
      }
      else
      {
        // no image => white or text
        Rectangle drawArea = previewRect;
        drawArea.Inflate(-3, -3);
        graphics.FillRectangle(Brushes.White, drawArea);

        if (GH_Canvas.ZoomFadeLow == 255)
        {
          GH_GraphicsUtil.RenderCenteredText(
            graphics,
            "Preview",
            GH_FontServer.ConsoleAdjusted,
            Color.Gray,
            new Point(drawArea.Left + drawArea.Width / 2,
                      drawArea.Top + drawArea.Height / 2)
          );
        }
      }

      // 2) Render the gradient in the bottom area
      Rectangle gradBgRect = gradientRect;
      gradBgRect.Inflate(-3, -3);
      graphics.FillRectangle(Brushes.White, gradBgRect);
      OwnerComponent.gradient.Render_Gradient(graphics, gradBgRect);

      // Shadows
      GH_GraphicsUtil.ShadowRectangle(graphics, previewRect, 10, 50);
      GH_GraphicsUtil.ShadowRectangle(graphics, gradientRect, 10, 50);

      // Border
      graphics.DrawRectangle(Pens.Black, previewRect);
      graphics.DrawRectangle(Pens.Black, gradientRect);

      // Zoom-out fade
      if (GH_Canvas.ZoomFadeLow < 255)
      {
        Brush fadeBrush = new SolidBrush(Color.FromArgb(255 - GH_Canvas.ZoomFadeLow, Color.White));
        graphics.FillRectangle(fadeBrush, previewRect);
        fadeBrush.Dispose();
      }

      // 3) Render the gradient grips in the bottom rect
      OwnerComponent.gradient.Render_Grips(graphics, gradBgRect);
    }

    // ------------------------------
    // Helper / drag logic
    // ------------------------------
    private Rectangle GetBottomRect()
    {
      Rectangle inner = GH_Convert.ToRectangle(m_innerBounds);
      int halfHeight = (inner.Width - 6) / 2 + 6;
      // same as "gradientRect" in Render
      return new Rectangle(inner.Left, inner.Top + halfHeight + 3, inner.Width, inner.Height - 3 - halfHeight);
    }

    private Rectangle GetAddGripArea()
    {
      Rectangle gradBgRect = GetBottomRect();
      // A small 16x16 rect at the top-left corner of bottomRect:
      return new Rectangle(gradBgRect.Left, gradBgRect.Top, 16, 16);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, Grasshopper.GUI.GH_CanvasMouseEvent e)
    {
      Rectangle gradBgRect = GetBottomRect();
      Rectangle addRect = GetAddGripArea();

      bool overGradBg = gradBgRect.Contains(Point.Round(e.CanvasLocation));
      bool overAdd = addRect.Contains(Point.Round(e.CanvasLocation));

      if (e.Button == System.Windows.Forms.MouseButtons.Left)
      {
        // (A) Double-click => open gradient editor unless clicked the '+' area.
        if (e.Clicks == 2 && overGradBg && !overAdd)
        {
          Owner.RecordUndoEvent("Edit Gradient");
          OwnerComponent.gradient.DisplayGradientEditor();
          if (System.Windows.Forms.Application.OpenForms.Count > 0)
            System.Windows.Forms.Application.OpenForms[0].BeginInvoke(new Action(() => OwnerComponent.ExpireSolution(true)));
          return GH_ObjectResponse.Handled;
        }

        // (B) Single click inside the "+" area =>
        //     Start the "Add grip" drag
        if (overAdd)
        {
          Owner.RecordUndoEvent("Add Gradient Grip");
          draggingNewGrip = true;
          // Start dragging the "new grip" from the left side (like the parameter does on MouseDown with '+')
          OwnerComponent.gradient.MouseDown(gradBgRect, e.CanvasLocation);

          sender.Refresh();
          return GH_ObjectResponse.Capture;
        }

        // (C) Otherwise, check if we clicked an existing grip => if yes, start dragging that grip
        if (overGradBg)
        {
          activeGripIndex = OwnerComponent.gradient.NearestGrip(gradBgRect, e.CanvasLocation, 8.0);
          if (activeGripIndex != -1)
          {
            Owner.RecordUndoEvent("Move Gradient Grip");
            draggingGrip = true;
            OwnerComponent.gradient.MouseDown(gradBgRect, e.CanvasLocation);

            sender.Refresh();
            return GH_ObjectResponse.Capture;
          }
        }
      }

      // fallback if none of the above => base
      return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, Grasshopper.GUI.GH_CanvasMouseEvent e)
    {
      if (draggingGrip && activeGripIndex != -1 || draggingNewGrip)
      {
        Rectangle gradBgRect = GetBottomRect();
        OwnerComponent.gradient.MouseMove(gradBgRect, e.CanvasLocation);

        sender.Refresh();
        return GH_ObjectResponse.Handled;
      }
      return base.RespondToMouseMove(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, Grasshopper.GUI.GH_CanvasMouseEvent e)
    {
      Rectangle gradBgRect = GetBottomRect();

      // Right-click on a grip => colour picker
      if (e.Button == System.Windows.Forms.MouseButtons.Right && gradBgRect.Contains(Point.Round(e.CanvasLocation)))
      {
        int index = OwnerComponent.gradient.NearestGrip(gradBgRect, e.CanvasLocation, 8.0);

        if (index != -1)
        {
          GH_Grip closestGrip = OwnerComponent.gradient.get_Grip(index);

          Owner.RecordUndoEvent("Change Grip Colour");
          OwnerComponent.gradient.DisplayGripColourPicker(closestGrip);
          if (System.Windows.Forms.Application.OpenForms.Count > 0)
            System.Windows.Forms.Application.OpenForms[0].BeginInvoke(new Action(() => OwnerComponent.ExpireSolution(true)));

          sender.Refresh();
          return GH_ObjectResponse.Handled;
        }
      }

      // Complete a grip drag
      if (draggingGrip || draggingNewGrip)
      {
        OwnerComponent.gradient.MouseUp(gradBgRect, e.CanvasLocation, true);
        draggingGrip = false;
        draggingNewGrip = false;
        activeGripIndex = -1;
        OwnerComponent.ExpireSolution(true);
        return GH_ObjectResponse.Handled;
      }

      // Reset state
      draggingGrip = false;
      draggingNewGrip = false;
      activeGripIndex = -1;
      return base.RespondToMouseUp(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, Grasshopper.GUI.GH_CanvasMouseEvent e)
    {
      Rectangle gradBgRect = GetBottomRect();
      Rectangle addRect = GetAddGripArea();

      bool overGradBg = gradBgRect.Contains(Point.Round(e.CanvasLocation));
      bool overAdd = addRect.Contains(Point.Round(e.CanvasLocation));
      if (overGradBg && !overAdd)
      {
        Owner.RecordUndoEvent("Edit Gradient");
        OwnerComponent.gradient.DisplayGradientEditor();
        if (System.Windows.Forms.Application.OpenForms.Count > 0)
          System.Windows.Forms.Application.OpenForms[0].BeginInvoke(new Action(() => OwnerComponent.ExpireSolution(true)));
        return GH_ObjectResponse.Handled;
      }

      return base.RespondToMouseDoubleClick(sender, e);
    }
  }
}
