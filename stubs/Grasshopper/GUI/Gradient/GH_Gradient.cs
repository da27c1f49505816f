// Stand-in for Grasshopper's colour gradient (Grasshopper.GUI.Gradient: GH_Gradient and GH_Grip), written from
// StreetDataInsight's callers: grips with a parameter and left/right colours, colour lookup, drawing into a rectangle,
// grip dragging with the mouse, archiving, and plain editor dialogs in place of Grasshopper's gradient editor.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.GUI.Gradient
{
    /// <summary>A stop on a gradient: its position (0..1) and the colours left and right of it.</summary>
    public class GH_Grip
    {
        public GH_Grip(double parameter, Color colour) { Parameter = parameter; ColourLeft = colour; ColourRight = colour; }

        public double Parameter { get; set; }
        public Color ColourLeft { get; set; }
        public Color ColourRight { get; set; }
    }

    public class GH_Gradient
    {
        private readonly List<GH_Grip> grips = new List<GH_Grip>();
        private GH_Grip dragged;
        private bool linear, locked;

        public event EventHandler GradientChanged;

        public int GripCount => grips.Count;
        public bool Linear { get => linear; set { linear = value; OnGradientChanged(); } }
        public bool Locked { get => locked; set => locked = value; }

        public GH_Grip get_Grip(int index) => grips[index];

        public GH_Grip AddGrip(double parameter) => AddGrip(parameter, grips.Count == 0 ? Color.Black : ColourAt(parameter));

        public GH_Grip AddGrip(double parameter, Color colour)
        {
            var grip = new GH_Grip(parameter, colour);
            grips.Add(grip);
            OnGradientChanged();
            return grip;
        }

        public void RemoveGrip(int index)
        {
            grips.RemoveAt(index);
            OnGradientChanged();
        }

        private void OnGradientChanged() => GradientChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>The colour at t (0..1): the right colour of the grip before t blended into the left colour of the
        /// grip after it, linearly or eased (Grasshopper's smooth mode) as Linear says.</summary>
        public Color ColourAt(double t)
        {
            if (grips.Count == 0) return Color.Black;
            var sorted = grips.OrderBy(g => g.Parameter).ToList();
            if (t <= sorted[0].Parameter) return sorted[0].ColourLeft;
            if (t >= sorted[sorted.Count - 1].Parameter) return sorted[sorted.Count - 1].ColourRight;
            int i = 0;
            while (t > sorted[i + 1].Parameter) i++;
            GH_Grip a = sorted[i], b = sorted[i + 1];
            double f = (t - a.Parameter) / (b.Parameter - a.Parameter);
            if (!linear) f = f * f * (3 - 2 * f);
            Color c0 = a.ColourRight, c1 = b.ColourLeft;
            int Mix(int x, int y) => (int)Math.Round(x + (y - x) * f);
            return Color.FromArgb(Mix(c0.A, c1.A), Mix(c0.R, c1.R), Mix(c0.G, c1.G), Mix(c0.B, c1.B));
        }

        private static float GripX(Rectangle rect, GH_Grip grip) => rect.Left + (float)grip.Parameter * rect.Width;

        public void Render_Gradient(Graphics graphics, Rectangle rect)
        {
            for (int x = 0; x < rect.Width; x++)
                using (var pen = new Pen(ColourAt(rect.Width == 1 ? 0 : x / (double)(rect.Width - 1))))
                    graphics.DrawLine(pen, rect.Left + x, rect.Top, rect.Left + x, rect.Bottom);
        }

        /// <summary>Each grip as a small triangle on the bottom edge, filled with its colour.</summary>
        public void Render_Grips(Graphics graphics, Rectangle rect)
        {
            foreach (var grip in grips)
            {
                float x = GripX(rect, grip);
                var tri = new[] { new PointF(x, rect.Bottom - 7), new PointF(x - 5, rect.Bottom), new PointF(x + 5, rect.Bottom) };
                using (var brush = new SolidBrush(grip.ColourLeft)) graphics.FillPolygon(brush, tri);
                graphics.DrawPolygon(grip == dragged ? Pens.White : Pens.Black, tri);
            }
        }

        /// <summary>Index of the grip horizontally nearest to pt within radius pixels, or -1.</summary>
        public int NearestGrip(Rectangle rect, PointF pt, double radius)
        {
            int best = -1;
            double bestDist = radius;
            for (int i = 0; i < grips.Count; i++)
            {
                double d = Math.Abs(GripX(rect, grips[i]) - pt.X);
                if (d <= bestDist) { best = i; bestDist = d; }
            }
            return best;
        }

        private double ParameterAt(Rectangle rect, PointF pt) => rect.Width <= 0 ? 0 : Math.Max(0, Math.Min(1, (pt.X - rect.Left) / (double)rect.Width));

        /// <summary>Starts dragging the grip under pt (grips are picked in the lower half, where they are drawn), or a new
        /// grip added at pt when the press is elsewhere (unless locked).</summary>
        public void MouseDown(Rectangle rect, PointF pt)
        {
            if (locked) return;
            int i = pt.Y >= rect.Top + rect.Height / 2f ? NearestGrip(rect, pt, 8) : -1;
            dragged = i >= 0 ? grips[i] : AddGrip(ParameterAt(rect, pt));
        }

        public void MouseMove(Rectangle rect, PointF pt)
        {
            if (dragged == null) return;
            dragged.Parameter = ParameterAt(rect, pt);
            OnGradientChanged();
        }

        /// <summary>Ends a drag at pt; raiseEvent says whether listeners hear of the change.</summary>
        public void MouseUp(Rectangle rect, PointF pt, bool raiseEvent)
        {
            if (dragged == null) return;
            dragged.Parameter = ParameterAt(rect, pt);
            dragged = null;
            if (raiseEvent) OnGradientChanged();
        }

        /// <summary>Grasshopper's gradient editor; here a plain dialog showing the gradient and its grips.</summary>
        public void DisplayGradientEditor()
        {
            var text = string.Join(Environment.NewLine, grips.OrderBy(g => g.Parameter)
                .Select(g => $"{g.Parameter:0.###}  {g.ColourLeft.Name} | {g.ColourRight.Name}"));
            if (ShowDialog("Gradient Editor", text) == DialogResult.OK) OnGradientChanged();
        }

        /// <summary>Grasshopper's grip colour picker; here WinForms' colour dialog sets both colours of the grip.</summary>
        public void DisplayGripColourPicker(GH_Grip grip)
        {
            using (var dialog = new ColorDialog { Color = grip.ColourLeft, FullOpen = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                grip.ColourLeft = dialog.Color;
                grip.ColourRight = dialog.Color;
            }
            OnGradientChanged();
        }

        private DialogResult ShowDialog(string title, string text)
        {
            using (var form = new Form { Text = title, Width = 320, Height = 240, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var strip = new Panel { Dock = DockStyle.Top, Height = 24 };
                strip.Paint += (s, e) => Render_Gradient(e.Graphics, strip.ClientRectangle);
                var list = new Label { Dock = DockStyle.Fill, Text = text };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Controls.AddRange(new Control[] { list, strip, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog();
            }
        }

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("GripCount", grips.Count);
            writer.SetBoolean("Linear", linear);
            writer.SetBoolean("Locked", locked);
            for (int i = 0; i < grips.Count; i++)
            {
                var chunk = writer.CreateChunk("Grip" + i);
                chunk.SetDouble("Factor", grips[i].Parameter);
                chunk.SetInt32("ColourLeft", grips[i].ColourLeft.ToArgb());
                chunk.SetInt32("ColourRight", grips[i].ColourRight.ToArgb());
            }
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            grips.Clear();
            reader.TryGetBoolean("Linear", ref linear);
            reader.TryGetBoolean("Locked", ref locked);
            int count = 0;
            reader.TryGetInt32("GripCount", ref count);
            for (int i = 0; i < count; i++)
            {
                var chunk = reader.FindChunk("Grip" + i);
                if (chunk == null) continue;
                grips.Add(new GH_Grip(chunk.GetDouble("Factor"), Color.FromArgb(chunk.GetInt32("ColourLeft")))
                    { ColourRight = Color.FromArgb(chunk.GetInt32("ColourRight")) });
            }
            return true;
        }
    }
}
