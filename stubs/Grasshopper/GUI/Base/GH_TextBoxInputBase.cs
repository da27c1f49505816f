// Stand-in for Grasshopper's canvas text input box (Grasshopper.GUI.Base.GH_TextBoxInputBase), written from
// StreetDataInsight's callers: a TextBox placed over the canvas; Enter accepts the text, Escape cancels.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI.Base
{
    public abstract class GH_TextBoxInputBase
    {
        private TextBox box;

        /// <summary>Where the box goes, in canvas coordinates.</summary>
        public Rectangle Bounds { get; set; }
        public Font Font { get; set; }

        /// <summary>Shows the box on the canvas, placed through the canvas-to-control transform.</summary>
        public void ShowTextInputBox(GH_Canvas canvas, string content, bool selectContent, bool limitToBoundary, Matrix transform)
        {
            var corners = new[] { new PointF(Bounds.Left, Bounds.Top), new PointF(Bounds.Right, Bounds.Bottom) };
            transform.TransformPoints(corners);
            box = new TextBox
            {
                Bounds = Rectangle.Round(RectangleF.FromLTRB(corners[0].X, corners[0].Y, corners[1].X, corners[1].Y)),
                Text = content ?? string.Empty,
                Font = Font ?? Kernel.GH_FontServer.Standard,
                BorderStyle = BorderStyle.FixedSingle,
            };
            box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.Handled = true; string text = box.Text; CloseTextInputBox(); HandleTextInputAccepted(text); }
                else if (e.KeyCode == Keys.Escape) { e.Handled = true; CloseTextInputBox(); }
            };
            canvas.Controls.Add(box);
            box.BringToFront();
            box.Focus();
            if (selectContent) box.SelectAll();
        }

        private void CloseTextInputBox()
        {
            if (box == null) return;
            box.Parent?.Controls.Remove(box);
            box.Dispose();
            box = null;
        }

        /// <summary>Called with the text when the user accepts it.</summary>
        protected abstract void HandleTextInputAccepted(string text);
    }
}
