// Stand-in for Grasshopper's object attributes on the canvas (Grasshopper.Kernel.Attributes), written from
// StreetDataInsight's callers: rendering per channel, mouse responses, and the component layout (a box with its
// input grips on the left and output grips on the right) drawn with simple capsules.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel.Attributes
{
    public abstract partial class GH_Attributes<T>
    {
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) => Render(canvas, canvas.Graphics, channel);

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;

        private static readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));

        internal static float TextWidth(string text, Font font) => string.IsNullOrEmpty(text) ? 0 : measure.MeasureString(text, font).Width;

        /// <summary>Where wires leave an output (right middle) or enter an input (left middle).</summary>
        internal static PointF Grip(IGH_Attributes attributes, bool output) =>
            new PointF(output ? attributes.Bounds.Right : attributes.Bounds.Left, attributes.Bounds.Top + attributes.Bounds.Height / 2);

        /// <summary>Draws the wires coming into a parameter from sources whose attributes are on the canvas.</summary>
        internal static void RenderIncomingWires(Graphics graphics, IGH_Param param)
        {
            var to = Grip(param.Attributes, false);
            foreach (var source in param.Sources)
            {
                var a = source.Attributes;
                if (a == null || a.Bounds.IsEmpty) continue;
                var from = Grip(a, true);
                float dx = Math.Max(20, Math.Abs(to.X - from.X) / 2);
                // Every wire is drawn in one fixed grey pen here, unlike Grasshopper, which styles
                // wires by their data and selection state.
                using (var pen = new Pen(Color.FromArgb(150, 60, 60, 60), 2f))
                    graphics.DrawBezier(pen, from, new PointF(from.X + dx, from.Y), new PointF(to.X - dx, to.Y), to);
            }
        }

        internal static void RenderGrip(Graphics graphics, PointF point)
        {
            var r = new RectangleF(point.X - 3, point.Y - 3, 6, 6);
            graphics.FillEllipse(Brushes.White, r);
            using (var pen = new Pen(Color.FromArgb(40, 40, 40))) graphics.DrawEllipse(pen, r);
        }
    }

    /// <summary>The attributes of a floating object: a capsule holding its nickname, with a grip on each side.</summary>
    public partial class GH_ObjectAttributes
    {
        protected override void Layout()
        {
            float width = Math.Max(50, TextWidth(Owner.NickName, GH_FontServer.Standard) + 16);
            Bounds = new RectangleF(Pivot.X, Pivot.Y, width, 20);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            var param = Owner as IGH_Param;
            if (channel == GH_CanvasChannel.Wires && param != null) RenderIncomingWires(graphics, param);
            if (channel != GH_CanvasChannel.Objects) return;
            var active = Owner as IGH_ActiveObject;
            var palette = active == null ? GH_Palette.Normal : GH_CapsuleRenderEngine.GetImpliedPalette(active);
            var capsule = GH_Capsule.CreateTextCapsule(Bounds, Bounds, palette, Owner.NickName, 3, 6);
            capsule.Render(graphics, Selected, active?.Locked ?? false, false);
            if (param == null) return;
            RenderGrip(graphics, Grip(this, false));
            RenderGrip(graphics, Grip(this, true));
        }
    }

    public partial class GH_ComponentAttributes
    {
        private const float RowHeight = 20f;

        /// <summary>The component's own box, between its inputs and its outputs.</summary>
        protected RectangleF m_innerBounds;

        protected override void Layout()
        {
            m_innerBounds = LayoutComponentBox(Owner);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        /// <summary>A box 24 wide, one row per parameter on the busier side (at least 24 high).</summary>
        private RectangleF LayoutComponentBox(IGH_Component owner)
        {
            float rows = Math.Max(owner.Params.Input.Count, owner.Params.Output.Count) * RowHeight;
            return new RectangleF(Pivot.X, Pivot.Y, 24, Math.Max(24, rows));
        }

        private static void LayoutParams(List<IGH_Param> parameters, RectangleF componentBox, bool output)
        {
            if (parameters.Count == 0) return;
            float width = Math.Max(20, parameters.Max(p => TextWidth(p.NickName, GH_FontServer.StandardAdjusted)) + 12);
            float height = componentBox.Height / parameters.Count;
            for (int i = 0; i < parameters.Count; i++)
            {
                var bounds = new RectangleF(output ? componentBox.Right : componentBox.Left - width, componentBox.Top + i * height, width, height);
                parameters[i].Attributes.Bounds = bounds;
                parameters[i].Attributes.Pivot = new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            }
        }

        public static void LayoutInputParams(IGH_Component owner, RectangleF componentBox) => LayoutParams(owner.Params.Input, componentBox, false);
        public static void LayoutOutputParams(IGH_Component owner, RectangleF componentBox) => LayoutParams(owner.Params.Output, componentBox, true);

        /// <summary>The box united with the bounds of every parameter.</summary>
        public static RectangleF LayoutBounds(IGH_Component owner, RectangleF bounds)
        {
            foreach (var p in owner.Params.Input.Concat(owner.Params.Output))
                if (p.Attributes != null && !p.Attributes.Bounds.IsEmpty) bounds = RectangleF.Union(bounds, p.Attributes.Bounds);
            return bounds;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // The body goes down in the first pass, beneath what attributes draw in later ones (previews in Wires...).
            if (channel == GH_CanvasChannel.Custom_Background)
                using (var body = GH_Capsule.CreateCapsule(LayoutBounds(Owner, m_innerBounds), GH_CapsuleRenderEngine.GetImpliedPalette(Owner), 4, 8))
                    body.Render(graphics, Selected, Owner.Locked, Owner.Hidden);
            else if (channel == GH_CanvasChannel.Wires)
                foreach (var p in Owner.Params.Input) RenderIncomingWires(graphics, p);
            else if (channel == GH_CanvasChannel.Objects)
                RenderComponentCapsule(canvas, graphics, false, true, true, true, true, true);
        }

        /// <summary>Draws the body (box and parameters), the name box with the nickname, names, grips and the message.</summary>
        protected void RenderComponentCapsule(GH_Canvas canvas, Graphics graphics, bool drawComponentBaseBox, bool drawComponentNameBox,
            bool drawJaggedEdges, bool drawParameterGrips, bool drawParameterNames, bool drawZuiElements)
        {
            // drawJaggedEdges and drawZuiElements are ignored in this stub; in Grasshopper they
            // add jagged edges where a parameter list can grow and extra elements when zoomed in.
            var palette = GH_CapsuleRenderEngine.GetImpliedPalette(Owner);
            var style = GH_CapsuleRenderEngine.GetImpliedStyle(palette, Selected, Owner.Locked, Owner.Hidden);
            var body = LayoutBounds(Owner, m_innerBounds);
            if (drawComponentBaseBox)
            {
                var capsule = GH_Capsule.CreateCapsule(body, palette, 4, 8);
                capsule.Render(graphics, Selected, Owner.Locked, Owner.Hidden);
            }
            if (drawComponentNameBox)
            {
                using (var path = GH_CapsuleRenderEngine.RoundedRectangle(m_innerBounds, 2))
                using (var brush = new SolidBrush(Color.FromArgb(60, Color.Black)))
                using (var pen = new Pen(style.Edge))
                {
                    graphics.FillPath(brush, path);
                    graphics.DrawPath(pen, path);
                }
                var state = graphics.Save();
                graphics.SetClip(m_innerBounds, CombineMode.Intersect);
                graphics.TranslateTransform(m_innerBounds.Left + m_innerBounds.Width / 2, m_innerBounds.Top + m_innerBounds.Height / 2);
                graphics.RotateTransform(-90);
                GH_GraphicsUtil.RenderCenteredText(graphics, Owner.NickName, GH_FontServer.Standard, style.Text, PointF.Empty);
                graphics.Restore(state);
            }
            if (drawParameterNames)
                using (var brush = new SolidBrush(style.Text))
                using (var format = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                {
                    format.Alignment = StringAlignment.Far;
                    foreach (var p in Owner.Params.Input)
                        graphics.DrawString(p.NickName, GH_FontServer.StandardAdjusted, brush, RectangleF.Inflate(p.Attributes.Bounds, -4, 0), format);
                    format.Alignment = StringAlignment.Near;
                    foreach (var p in Owner.Params.Output)
                        graphics.DrawString(p.NickName, GH_FontServer.StandardAdjusted, brush, RectangleF.Inflate(p.Attributes.Bounds, -4, 0), format);
                }
            if (drawParameterGrips)
            {
                foreach (var p in Owner.Params.Input) RenderGrip(graphics, Grip(p.Attributes, false));
                foreach (var p in Owner.Params.Output) RenderGrip(graphics, Grip(p.Attributes, true));
            }
            if (!string.IsNullOrEmpty(Owner.Message))
                GH_GraphicsUtil.RenderCenteredText(graphics, Owner.Message, GH_FontServer.StandardAdjusted, Color.Black,
                    new PointF(Bounds.Left + Bounds.Width / 2, Bounds.Bottom + 8));
        }
    }
}
