// Stand-in for Grasshopper's GUI helpers (Grasshopper.GUI), written from StreetDataInsight's callers: the canvas mouse
// event, drawing helpers, text formats, form placement, the document editor window that holds the canvas, and cursors.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI
{
    /// <summary>A mouse event on the canvas, with its location in canvas coordinates.</summary>
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, int clicks, Point controlLocation, PointF canvasLocation)
        {
            Button = button; Clicks = clicks; ControlLocation = controlLocation; CanvasLocation = canvasLocation;
        }

        public MouseButtons Button { get; }
        public int Clicks { get; }
        public Point ControlLocation { get; }
        public PointF CanvasLocation { get; }
    }

    public static class GH_GraphicsUtil
    {
        /// <summary>The interface scale of the display (1 here: no HiDPI scaling).</summary>
        public static float UiScale => 1f;

        public static void RenderCenteredText(Graphics graphics, string text, Font font, Color colour, PointF location)
        {
            using (var brush = new SolidBrush(colour))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(text, font, brush, location, format);
        }

        /// <summary>A soft shadow along the inside edges of a rectangle, darkest at the edge.</summary>
        public static void ShadowRectangle(Graphics graphics, Rectangle rectangle, int radius, int alpha)
        {
            for (int i = 0; i < radius; i++)
            {
                int a = alpha * (radius - i) / radius / 3;
                if (a <= 0) continue;
                using (var pen = new Pen(Color.FromArgb(a, Color.Black)))
                    graphics.DrawRectangle(pen, rectangle.X + i, rectangle.Y + i, rectangle.Width - 2 * i, rectangle.Height - 2 * i);
            }
        }

        /// <summary>A text tag in a rounded box above an anchor point, kept inside the given area.</summary>
        public static void RenderBalloonTag(Graphics graphics, string text, Font font, Color fill, Color edge, PointF anchor, Rectangle area)
        {
            var size = graphics.MeasureString(text, font);
            var box = new RectangleF(anchor.X - size.Width / 2 - 3, anchor.Y - size.Height - 8, size.Width + 6, size.Height + 2);
            box.X = Math.Max(area.Left, Math.Min(area.Right - box.Width, box.X));
            box.Y = Math.Max(area.Top, Math.Min(area.Bottom - box.Height, box.Y));
            using (var path = GH_CapsuleRenderEngine.RoundedRectangle(box, 3))
            using (var brush = new SolidBrush(fill))
            using (var pen = new Pen(edge))
            using (var textBrush = new SolidBrush(edge))
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
                graphics.DrawString(text, font, textBrush, box.X + 3, box.Y + 1);
            }
        }
    }

    public static class GH_TextRenderingConstants
    {
        public static StringFormat NearCenter => new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
    }

    public static class GH_WindowsFormUtil
    {
        /// <summary>Places a form centred on the mouse cursor, kept on its screen if asked.</summary>
        public static void CenterFormOnCursor(Form form, bool limitToScreen)
        {
            form.StartPosition = FormStartPosition.Manual;
            var c = Cursor.Position;
            var location = new Point(c.X - form.Width / 2, c.Y - form.Height / 2);
            if (limitToScreen)
            {
                var area = Screen.FromPoint(c).WorkingArea;
                location.X = Math.Max(area.Left, Math.Min(area.Right - form.Width, location.X));
                location.Y = Math.Max(area.Top, Math.Min(area.Bottom - form.Height, location.Y));
            }
            form.Location = location;
        }
    }

    /// <summary>The Grasshopper window: it holds the canvas.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ShowInTaskbar = false;
            Canvas = new GH_Canvas { Dock = DockStyle.Fill };
            Controls.Add(Canvas);
            if (Instances.DocumentEditor == null) Instances.DocumentEditor = this;
        }

        public GH_Canvas Canvas { get; }
    }

    /// <summary>Grasshopper's named cursors, mapped to the system's.</summary>
    public class GH_CursorServer
    {
        public void AttachCursor(Control control, string name)
        {
            switch (name)
            {
                case "GH_HandOpen": control.Cursor = Cursors.Hand; break;
                case "GH_HandClosed": control.Cursor = Cursors.SizeAll; break;
                case "GH_NumericSlider": control.Cursor = Cursors.SizeWE; break;
                default: control.Cursor = Cursors.Default; break;
            }
        }

        public void ResetCursor(Control control) => control.Cursor = Cursors.Default;
    }
}
