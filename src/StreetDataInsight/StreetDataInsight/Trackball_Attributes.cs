/*
 * Draws a Grasshopper component as a capsule with three horizontal sliders (heading, pitch, roll)
 * and a trackball dial on its right end, and turns mouse gestures on them into the owner
 * controller's SliderValue1..3. Layout sizes the capsule and places sliders and output pivots;
 * Render then draws the body, the dial with a rotated wireframe sphere and the sliders from that
 * geometry. Dragging a slider grab, the sphere or the outer ring computes a new value, writes it
 * to both the matching SliderData and the controller, and expires the solution. The flags _ds,
 * _sid and _drag record which gesture owns the mouse, and _undoRecordedForDrag limits each gesture
 * to one undo record. Radio1 entries lock an axis, while Radio2 entries light a reset button
 * briefly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Linq;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino.Geometry;
using Grasshopper.Kernel.Attributes;

namespace StreetDataInsight

{
    public class Trackball_Attributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Diameter of a slider's grab circle in canvas units; it is also subtracted from the track
        /// width so the grab never runs past the track's right end.
        /// </summary>
        public static readonly float GS = 8f;
        /// <summary>
        /// True while a non-default cursor is attached by hover or release handling, so the default
        /// cursor is restored only once when the mouse leaves the active zones.
        /// </summary>
        bool _cursorSet = false;

        /// <summary>
        /// Heading and pitch in degrees as of the last URFS call; sphere drags turn the change
        /// since then into slider deltas, and mouse down seeds both.
        /// </summary>
        double _prevHDeg;
        double _prevPDeg;


        /// <summary>
        /// Shifts the value by whole ranges until it lies in [min, max]; both ends stay as they
        /// are. Example with -180..180: 190 becomes -170, and -200 becomes 160.
        /// </summary>
        public double WrapValue(double value, double min, double max)
        {
            double range = max - min;
            while (value > max) value -= range;
            while (value < min) value += range;
            return value;
        }

        /// <summary>
        /// EW is the width added to the base bounds for the slider panel and dial; SH is the slider
        /// track height and SS the gap between tracks.
        /// </summary>
        const float EW = 210, SAW = 100, SH = 12, SS = 6;

        /// <summary>
        /// Index of the slider being dragged, or -1 when no slider drag is active.
        /// </summary>
        int _ds = -1;
        /// <summary>
        /// Dial radius, set by Layout to half the component height.
        /// </summary>
        float _cr;
        /// <summary>
        /// Widened component rectangle; _cb holds the same rectangle and supplies the right edge
        /// for outputs and the body hit test.
        /// </summary>
        RectangleF _vb, _cb;
        /// <summary>
        /// _drag marks a ring (roll) drag and _sid a sphere (heading/pitch) drag; while _sid is
        /// set, UST and USFS leave _st and _sp alone so the drag owns them.
        /// </summary>
        bool _drag, _sid;
        /// <summary>
        /// _lma is the last mouse angle on the ring; _spx/_spy the last sphere drag point; _msx and
        /// _dsx the mouse X and grab X at the start of a slider drag.
        /// </summary>
        float _lma, _spx, _spy, _dsx, _msx;
        
        /// <summary>
        /// Sphere orientation, rebuilt by UST before each sphere render.
        /// </summary>
        Transform _str = Transform.Identity;
        /// <summary>
        /// Heading and pitch in radians; a sphere drag adds to these and URFS converts the change
        /// into slider values.
        /// </summary>
        double _st = 0.001, _sp = 0.001;
        
        /// <summary>
        /// Unit-sphere wireframe segments built once by CSW.
        /// </summary>
        List<Line> _sw;
        /// <summary>
        /// Always three entries: index 0 heading, 1 pitch, 2 roll, matching SliderValue1..3 and the
        /// Radio1/Radio2 indices.
        /// </summary>
        public List<SliderData> _sl;

        public List<SliderData> Sliders => _sl;
        /// <summary>
        /// Set on the first move of a drag so each drag records exactly one undo event; cleared on
        /// mouse down and mouse up.
        /// </summary>
        bool _undoRecordedForDrag = false;

        /// <summary>
        /// Slider values and the wireframe are built here; their screen bounds are filled in later
        /// by Layout.
        /// </summary>
        public Trackball_Attributes(GH_Component owner) : base(owner) { InitSl(); InitRS(); }

        /// <summary>
        /// Maps the roll value linearly onto 0..2π of on-screen rotation. Example: domain -180..180
        /// with value 0 gives 0.5 of a turn, π. A zero-width domain gives 0 instead of dividing by
        /// zero.
        /// </summary>
        private double RollToPhysicalRad(Trackball_Controller c)
        {
            double range = c.RollDomain.Max - c.RollDomain.Min;
            if (Math.Abs(range) < 1e-10) return 0.0;
            return ((c.SliderValue3 - c.RollDomain.Min) / range) * (2.0 * Math.PI);
        }

        double D2R(double d) => d * Math.PI / 180;
        double R2D(double r) => r * 180 / Math.PI;

        /// <summary>
        /// Clamps v into [mn, mx].
        /// </summary>
        double Cl(double mn, double mx, double v) => v < mn ? mn : (v > mx ? mx : v);
        /// <summary>
        /// Point-in-circle test on squared distances, so no square root is needed.
        /// </summary>
        bool IPC(PointF p, float cx, float cy, float r) { var dx = p.X - cx; var dy = p.Y - cy; return dx * dx + dy * dy <= r * r; }

        /// <summary>
        /// Draws text as a filled path so it scales with the canvas; the point size becomes pixels
        /// through DpiY / 72, and the text is centred vertically on p. sz of -1 selects the
        /// standard font size.
        /// </summary>
        void DST(Graphics g, string t, PointF p, StringAlignment al, float sz = -1f, int fadeAlpha = 255)
        {
            if (sz == -1f) sz = GH_FontServer.Standard.SizeInPoints;
            using var gp = new GraphicsPath();
            using var sf = new StringFormat { Alignment = al, LineAlignment = StringAlignment.Center };
            gp.AddString(t, GH_FontServer.Standard.FontFamily, 0, sz * g.DpiY / 72f, p, sf);
            g.FillPath(new SolidBrush(Color.FromArgb(fadeAlpha, Color.Black)), gp);
        }

        /// <summary>
        /// White 8-unit circle with a black 2-unit outline centred on a parameter's pivot.
        /// </summary>
        void DNode(Graphics g, float x, float y) { var r = new RectangleF(x - 4, y - 4, 8, 8); g.FillEllipse(Brushes.White, r); g.DrawEllipse(new Pen(Color.Black, 2), r); }

        /// <summary>
        /// Without a Trackball_Controller owner each slider falls back to -180..180 with value 0;
        /// all three use one decimal.
        /// </summary>
        void InitSl()
        {
            var c = Owner as Trackball_Controller;
            _sl = new List<SliderData>
            {
            new SliderData("Heading", c?.HeadingDomain.Min ?? -180.0, c?.HeadingDomain.Max ?? 180.0, c?.SliderValue1 ?? 0.0, 1),
            new SliderData("Pitch", c?.PitchDomain.Min ?? -180.0, c?.PitchDomain.Max ?? 180.0, c?.SliderValue2 ?? 0.0, 1),
            new SliderData("Roll", c?.RollDomain.Min ?? -180.0, c?.RollDomain.Max ?? 180.0, c?.SliderValue3 ?? 0.0, 1)
            };
        }

        void InitRS() { CSW(); }

        /// <summary>
        /// Builds 16 meridians from pole to pole, 32 segments each, and 15 parallels that exclude
        /// the poles, 16 segments each: 16×32 + 15×16 = 752 lines on the unit sphere.
        /// </summary>
        void CSW()
        {
            _sw = new List<Line>();
            int ns = 16, nc = 15;

            for (int i = 0; i < ns; i++)
            {
                double lo = i * 2 * Math.PI / ns;
                var pts = new List<Point3d>();
                for (int j = 0; j <= 32; j++)
                {
                    // Latitude steps from -π/2 to π/2 in 32 equal steps, so each meridian ends
                    // exactly at both poles.
                    double la = j * Math.PI / 32 - Math.PI / 2;
                    pts.Add(new Point3d(Math.Cos(la) * Math.Cos(lo), Math.Cos(la) * Math.Sin(lo), Math.Sin(la)));
                }
                for (int j = 0; j < pts.Count - 1; j++) _sw.Add(new Line(pts[j], pts[j + 1]));
            }

            for (int i = 1; i <= nc; i++)
            {
                // For i = 1..15 the latitude is i·π/16 - π/2, so the parallels are evenly spaced
                // strictly between the poles.
                double la = i * Math.PI / (nc + 1) - Math.PI / 2;
                double z = Math.Sin(la), r = Math.Cos(la);
                var pts = new List<Point3d>();
                for (int j = 0; j <= ns; j++)
                    pts.Add(new Point3d(r * Math.Cos(j * 2 * Math.PI / ns), r * Math.Sin(j * 2 * Math.PI / ns), z));
                for (int j = 0; j < pts.Count - 1; j++) _sw.Add(new Line(pts[j], pts[j + 1]));
            }
        }

        /// <summary>
        /// Normalizes heading onto -180..180° and pitch onto -90..90° from their domains before
        /// building the rotation. Example: heading domain 0..360 with value 90 gives 0.25, then
        /// 0.25×360 - 180 = -90°.
        /// </summary>
        void UST()
        {
            var c = Owner as Trackball_Controller;
            if (c == null) return;

            // Calculate heading rotation
            double headingRange = c.HeadingDomain.Max - c.HeadingDomain.Min;
            double headingRad;
            if (Math.Abs(headingRange) < 1e-10)
            {
                headingRad = 0.0;
            }
            else
            {
                double nh = (c.SliderValue1 - c.HeadingDomain.Min) / headingRange;
                headingRad = D2R(nh * 360 - 180);
            }

            // Calculate pitch rotation
            double pitchRange = c.PitchDomain.Max - c.PitchDomain.Min;
            double pitchRad;
            if (Math.Abs(pitchRange) < 1e-10)
            {
                pitchRad = 0.0;
            }
            else
            {
                double np = (c.SliderValue2 - c.PitchDomain.Min) / pitchRange;
                pitchRad = D2R(np * 180 - 90);
            }

            // Clamp to reasonable ranges
            headingRad = (!double.IsNaN(headingRad) && !double.IsInfinity(headingRad)) ? Math.Max(-Math.PI, Math.Min(Math.PI, headingRad)) : 0.0;
            // Non-finite angles become 0 so a bad domain cannot produce a degenerate transform.
            pitchRad = (!double.IsNaN(pitchRad) && !double.IsInfinity(pitchRad)) ? Math.Max(-Math.PI / 2, Math.Min(Math.PI / 2, pitchRad)) : 0.0;

            // Rotating 90° about X first sends the wireframe's pole axis from +Z to -Y, so the
            // poles appear at top and bottom of the projected sphere.
            var xR = Transform.Rotation(D2R(90), Vector3d.XAxis, Point3d.Origin);
            var pR = Transform.Rotation(-pitchRad, Vector3d.XAxis, Point3d.Origin);
            var hR = Transform.Rotation(headingRad, Vector3d.YAxis, Point3d.Origin);

            // Rhino applies the rightmost transform first: the base tilt, then pitch about X, then
            // heading about Y.
            _str = hR * pR * xR;
            // Outside a sphere drag _st/_sp follow the controller, so the next drag starts from
            // the current values.
            if (!_sid) { _st = headingRad; _sp = pitchRad; }
        }

        /// <summary>
        /// Orthographic projection: drops Z, scales X and Y by the radius, flips Y because canvas Y
        /// grows downward, then rotates by the roll angle about the centre.
        /// </summary>
        PointF P3D2D(Point3d p, float cx, float cy, float r)
        {
            float x2d = (float)(p.X * r);
            float y2d = (float)(-p.Y * r);
            var c = Owner as Trackball_Controller;
            if (c != null)
            {

                float deg = (float)RollToPhysicalRad(c);
                float cs = (float)Math.Cos(deg);
                float sn = (float)Math.Sin(deg);
                float rx = x2d * cs - y2d * sn;
                float ry = x2d * sn + y2d * cs;
                x2d = rx;
                y2d = ry;
            }
            return new PointF(cx + x2d, cy + y2d);
        }

        /// <summary>
        /// Transforms every wireframe line, skips lines whose ends and midpoint all lie behind the
        /// sphere (Z &lt; -0.05), and sorts the rest by mean depth so nearer lines are drawn last,
        /// on top.
        /// </summary>
        void RSphere(Graphics g, float cx, float cy, float r, int fadeAlpha = 255)
        {
            if (_sw == null) InitRS();
            UST();

            using (var sp = new Pen(Color.FromArgb(fadeAlpha * 180 / 255, Color.Black), 1)) g.DrawEllipse(sp, cx - r, cy - r, r * 2, r * 2);

            var vl = new List<(Line ln, double dep)>();
            foreach (var l in _sw)
            {
                var tL = new Line(l.From, l.To);
                tL.Transform(_str);
                var m = tL.PointAt(0.5);
                if (tL.From.Z < -0.05 && tL.To.Z < -0.05 && m.Z < -0.05) continue;
                vl.Add((tL, (tL.From.Z + tL.To.Z) * 0.5));
            }

            vl.Sort((a, b) => a.dep.CompareTo(b.dep));

            foreach (var (ln, dep) in vl)
            {
                var p1 = P3D2D(ln.From, cx, cy, r);
                var p2 = P3D2D(ln.To, cx, cy, r);
                // A line is drawn only when at least one end projects inside 1.05 of the radius.
                if (IPC(p1, cx, cy, r * 1.05f) || IPC(p2, cx, cy, r * 1.05f))
                {
                    // Alpha is 40 + 90·(d+1)/2, clamped to 25..150, then cut to 30% when either
                    // end is behind and scaled by fadeAlpha. Example: d = 0 gives 85, or 25 with
                    // an end behind.
                    double d = Math.Max(-1, Math.Min(1, dep));
                    int ai = (int)(40 + 90 * ((d + 1) / 2));
                    ai = Math.Max(25, Math.Min(150, ai));
                    if (ln.From.Z < 0 || ln.To.Z < 0) ai = (int)(ai * 0.3);
                    ai = ai * fadeAlpha / 255;
                    using var l = new Pen(Color.FromArgb(ai, 100, 100, 105), 1);
                    g.DrawLine(l, p1, p2);
                }
            }
        }

        /// <summary>
        /// Turns the change in _st/_sp since the last call into slider changes, one full 360° of
        /// heading spanning the heading range and 180° of pitch spanning the pitch range. Example:
        /// heading -180..180 and _st up 0.1 rad (≈5.73°) adds ≈5.73.
        /// </summary>
        void URFS()
        {
            var c = Owner as Trackball_Controller;
            if (c != null)
            {
                double hd = R2D(_st);
                double pd = R2D(_sp);
                var dh = hd - _prevHDeg;
                var dp = pd - _prevPDeg;
                // The stored angles are updated even for locked axes, so a delta is never held
                // over and applied after an unlock.
                _prevHDeg = hd;
                _prevPDeg = pd;


                if (!c.Radio1[0])
                {
                    var headingRange = c.HeadingDomain.Max - c.HeadingDomain.Min;
                    var dv = dh / 360.0 * headingRange;
                    var nv = WrapValue(c.SliderValue1 + dv, c.HeadingDomain.Min, c.HeadingDomain.Max);
                    c.SliderValue1 = nv;
                    _sl[0].Value = nv;
                    USGP(0, (float)nv);
                }

                if (!c.Radio1[1])
                {
                    var pitchRange = c.PitchDomain.Max - c.PitchDomain.Min;
                    var dv = dp / 180.0 * pitchRange;
                    var nv = WrapValue(c.SliderValue2 + dv, c.PitchDomain.Min, c.PitchDomain.Max);
                    c.SliderValue2 = nv;
                    _sl[1].Value = nv;
                    USGP(1, (float)nv);
                }
            }
        }

        /// <summary>
        /// Reads the raw slider values as degrees into _st/_sp, except during a sphere drag, which
        /// owns those fields.
        /// </summary>
        void USFS()
        {
            var c = Owner as Trackball_Controller;
            if (c != null && !_sid)
            {
                _st = D2R(c.SliderValue1);
                _sp = D2R(c.SliderValue2);
            }
        }

        /// <summary>
        /// base.Layout runs first to size the standard body; everything here then builds on Bounds.
        /// </summary>
        protected override void Layout()
        {
            base.Layout();

            // Minimum height fits all slider rows plus 20 units: 3×12 + 2×6 + 20 = 68.
            float rh = _sl.Count * SH + (_sl.Count - 1) * SS;
            float mh = rh + 20;
            if (Bounds.Height < mh) Bounds = new RectangleF(Bounds.X, Bounds.Y, Bounds.Width, mh);

            // The dial's diameter equals the component height, so it fills the capsule's rounded
            // right end.
            _cr = Bounds.Height / 2;
            _vb = new RectangleF(Bounds.X, Bounds.Y, Bounds.Width + EW, Bounds.Height);
            _cb = _vb;
            // Widening Bounds itself makes Grasshopper's selection and hit tests cover the slider
            // panel and dial; LIS and RO below depend on _vb being set.
            Bounds = _cb;

            LIS();
            RO();
        }

        /// <summary>
        /// Centres the slider block vertically; tracks start 60 units in, leaving room for names
        /// drawn right-aligned just left of them, and are 105 wide.
        /// </summary>
        void LIS()
        {
            float th = _sl.Count * SH + (_sl.Count - 1) * SS;
            float sy = _vb.Y + (_vb.Height - th) / 2;
            float sx = _vb.X + 60;
            float sw = 105;

            for (int i = 0; i < _sl.Count; i++)
            {
                var sl = _sl[i];
                // Row pitch of 18 equals SH + SS.
                float y = sy + i * 18;
                sl.Bounds = new RectangleF(sx, y, sw, SH);
                float nd = (float)((sl.Value - sl.Min) / (sl.Max - sl.Min));
                // The grab moves over width - GS = 97 units. Example: a value halfway through the
                // domain puts the grab 48.5 units in.
                float gx = sl.Bounds.X + nd * (sl.Bounds.Width - GS);
                sl.GrabBounds = new RectangleF(gx, y + (SH - GS) / 2, GS, GS);
            }
        }

        /// <summary>
        /// Spreads outputs evenly down the widened right edge: one output sits at half height, two
        /// at one and two thirds; each gets a 5-unit box centred on its pivot.
        /// </summary>
        void RO()
        {
            float or = _cb.Right - 0;
            for (int i = 0; i < Owner.Params.Output.Count; i++)
            {
                var p = Owner.Params.Output[i];
                if (p.Attributes != null)
                {
                    float y = _vb.Y + (_vb.Height / (Owner.Params.Output.Count + 1)) * (i + 1);
                    p.Attributes.Pivot = new PointF(or, y);
                    float nr = 5;
                    p.Attributes.Bounds = new RectangleF(or - nr / 2, y - nr / 2, nr, nr);
                }
            }
        }

        /// <summary>
        /// Only the Objects channel is drawn here; other channels such as wires go to the base
        /// renderer.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects)
            {
                base.Render(canvas, g, channel);
                return;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Palette style follows the owner's state (normal, selected, locked, hidden), so body
            // fill and edge colours track it.
            var st = GH_CapsuleRenderEngine.GetImpliedStyle(GH_CapsuleRenderEngine.GetImpliedPalette(Owner), Selected, Owner.Locked, Owner.Hidden);

            foreach (var p in Owner.Params.Input)
                if (p.Attributes != null) DNode(g, _vb.Left, p.Attributes.Pivot.Y);
            foreach (var p in Owner.Params.Output)
                if (p.Attributes != null) DNode(g, _cb.Right, p.Attributes.Pivot.Y);

            using (var cp = CCP(_vb))
            {
                var bc = st.Fill;
                // Top gradient colour brightens each channel by 20%, capped at 255: 200 becomes
                // 240, 230 becomes 255.
                var bc2 = Color.FromArgb(Math.Min(255, (int)(bc.R * 1.2)), Math.Min(255, (int)(bc.G * 1.2)), Math.Min(255, (int)(bc.B * 1.2)));

                using (var bb = new LinearGradientBrush(_vb, bc2, bc, LinearGradientMode.Vertical))
                    g.FillPath(bb, cp);

                // The gloss band covers the top 12% and is clipped to a slightly inset capsule so
                // it does not spill past the rounded outline.
                float th = _vb.Height * 0.12f;
                var th2 = new RectangleF(_vb.X, _vb.Y, _vb.Width, th);

                using (var tp = new GraphicsPath())
                {
                    tp.AddRectangle(th2);
                    float id = 1.0f, oi = 0.5f;
                    var cr = RectangleF.Inflate(_vb, -(id + oi), -(id + oi));

                    using (var cp2 = CCP(cr, 1.5f))
                    {
                        using (var rg = new Region(tp))
                        {
                            rg.Intersect(cp2);
                            using (var hb = new LinearGradientBrush(th2, Color.FromArgb(225, 255, 255, 255), Color.FromArgb(100, 255, 255, 255), LinearGradientMode.Vertical))
                                g.FillRegion(hb, rg);
                        }
                    }
                }

                using (var op = new Pen(st.Edge, 1))
                    g.DrawPath(op, cp);

                var ib = RectangleF.Inflate(_vb, -1, -1);
                using (var ip = CCP(ib, 1f))
                    DWB(g, ip);
            }

            // The dial is always drawn; sliders are drawn only while ZoomFadeLow is above zero,
            // fading with zoom.
            RCi(g, st, GH_Canvas.ZoomFadeLow);
            if (GH_Canvas.ZoomFadeLow > 0)
                RIS(g, GH_Canvas.ZoomFadeLow);

            RPN(g);
        }

        /// <summary>
        /// Resets the slider to 0, not to the domain midpoint. The undo event is recorded before
        /// any change so undo restores the old value; USFS then brings the sphere angles in line.
        /// </summary>
        void RSS(int i, Trackball_Controller c)
        {
            c.RecordUndoEvent("Reset Axis");
            float nv = 0;
            _sl[i].Value = nv;
            float nd = (float)((_sl[i].Value - _sl[i].Min) / (_sl[i].Max - _sl[i].Min));
            _sl[i].GrabBounds = new RectangleF(_sl[i].Bounds.X + nd * (_sl[i].Bounds.Width - GS), _sl[i].GrabBounds.Y, GS, GS);

            switch (i)
            {
                case 0: c.SliderValue1 = nv; break;
                case 1: c.SliderValue2 = nv; break;
                case 2: c.SliderValue3 = nv; break;
            }
            USFS();
            Owner.ExpireSolution(true);
        }

        /// <summary>
        /// Makes the reset button a momentary light: a UI-thread timer clears Radio2[i] after 200
        /// ms, then stops and disposes itself in its own tick and redraws.
        /// </summary>
        void RRB(Trackball_Controller c, int i)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                c.Radio2[i] = false;
                ((System.Windows.Forms.Timer)s).Stop();
                ((System.Windows.Forms.Timer)s).Dispose();
                Owner.ExpireSolution(true);
            };
            timer.Start();
        }

        /// <summary>
        /// Hit-test priority: slider grabs, then the lock and reset buttons, then the dial, then
        /// the base behaviour.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button != MouseButtons.Left) return base.RespondToMouseDown(sender, e);

            var c = Owner as Trackball_Controller;

            for (int i = 0; i < _sl.Count; i++)
            {
                var rb = _sl[i].GrabBounds;
                float cx = rb.X + rb.Width / 2, cy = rb.Y + rb.Height / 2, r = rb.Width / 2;
                if (IPC(e.CanvasLocation, cx, cy, r))
                {
                    // A locked slider still captures the mouse and shows the slider cursor but
                    // starts no drag, so the click is swallowed.
                    if (c == null || !c.Radio1[i])
                    {
                        _ds = i; _msx = e.CanvasLocation.X; _dsx = _sl[i].GrabBounds.X;
                        _undoRecordedForDrag = false;
                    }
                    Instances.CursorServer.AttachCursor(sender, "GH_NumericSlider");
                    return GH_ObjectResponse.Capture;
                }
            }

            if (c != null)
            {
                for (int i = 0; i < _sl.Count; i++)
                {
                    // Button centres match RIS: lock circle 20 units right of the track, reset
                    // circle 16 further, both radius 6.
                    float ty = _sl[i].Bounds.Y + _sl[i].Bounds.Height / 2;
                    float tx = _sl[i].Bounds.Right + 20, rx = tx + 16;
                    float cr = 6;
                    var tr = new RectangleF(tx - cr, ty - cr, cr * 2, cr * 2);
                    var rr = new RectangleF(rx - cr, ty - cr, cr * 2, cr * 2);
                    var ml = e.CanvasLocation;

                    if (tr.Contains(ml))
                    {
                        c.RecordUndoEvent("Toggle Axis Lock");
                        c.Radio1[i] = !c.Radio1[i];
                        Owner.ExpireSolution(true);
                        return GH_ObjectResponse.Release;
                    }
                    if (rr.Contains(ml))
                    {
                        // A locked axis keeps its value, though the reset button still flashes.
                        if (!c.Radio1[i]) RSS(i, c);
                        c.Radio2[i] = true; Owner.ExpireSolution(true); RRB(c, i);
                        return GH_ObjectResponse.Release;
                    }
                }
            }

            // Dial centre sits one radius in from the right edge. Example _cr = 34: the sphere
            // zone is radius 28 and the ring band 24..36; the two overlap from 24 to 28, where the
            // sphere wins if heading or pitch is unlocked.
            float ar = _vb.Right - _cr, acy = _vb.Y + _vb.Height / 2;
            float d = e.CanvasLocation.X - ar, dy = e.CanvasLocation.Y - acy;
            double dist = Math.Sqrt(d * d + dy * dy);
            float sr = _cr - 6, ir = _cr - 10, or = _cr + 2;

            if (dist <= or)
            {
                if (dist <= sr && c != null && (!c.Radio1[0] || !c.Radio1[1]))
                {
                    _sid = true; _spx = e.CanvasLocation.X; _spy = e.CanvasLocation.Y;
                    _prevHDeg = R2D(_st);
                    _prevPDeg = R2D(_sp);
                    _undoRecordedForDrag = false;
                    Instances.CursorServer.AttachCursor(sender, "GH_HandClosed");
                    return GH_ObjectResponse.Capture;
                }
                if (dist >= ir && dist <= or && (c == null || !c.Radio1[2]))
                {
                    // The starting angle anchors the ring drag; later moves apply only the angle
                    // change from here.
                    _drag = true; _lma = (float)Math.Atan2(dy, d);
                    _undoRecordedForDrag = false;
                    Instances.CursorServer.AttachCursor(sender, "GH_HandClosed");
                    return GH_ObjectResponse.Capture;
                }
                // Clicks in the dial area outside an active zone are ignored, so they neither
                // select nor move the component.
                return GH_ObjectResponse.Ignore;
            }

            if (_cb.Contains(e.CanvasLocation)) return base.RespondToMouseDown(sender, e);

            foreach (var p in Owner.Params.Output.Concat(Owner.Params.Input))
                if (p.Attributes != null && p.Attributes.Bounds.Contains(e.CanvasLocation))
                    return base.RespondToMouseDown(sender, e);

            return base.RespondToMouseDown(sender, e);
        }

        /// <summary>
        /// Double-clicking a slider opens a text box over its track, prefilled with two decimals
        /// and positioned through the canvas-to-control matrix; double-clicking elsewhere on the
        /// body opens the domain settings.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            var c = Owner as Trackball_Controller;
            if (c == null) return base.RespondToMouseDoubleClick(sender, e);

            for (int i = 0; i < _sl.Count; i++)
            {
                var rb = _sl[i].GrabBounds;
                if (rb.Contains(e.CanvasLocation) || _sl[i].Bounds.Contains(e.CanvasLocation))
                {
                    var xm = sender.Viewport.XFormMatrix(GH_Viewport.GH_DisplayMatrix.CanvasToControl);
                    var f = new SliderTextField(_sl[i], c)
                    {
                        Bounds = GH_Convert.ToRectangle(_sl[i].Bounds),
                        Font = new Font(GH_FontServer.Standard.FontFamily, 6)
                    };
                    f.ShowTextInputBox(sender, _sl[i].Value.ToString("F2"), true, true, xm);
                    return GH_ObjectResponse.Handled;
                }
            }

            if (_cb.Contains(e.CanvasLocation))
            {
                c.DisplayDomainSettings();
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDoubleClick(sender, e);
        }

        /// <summary>
        /// Moves a grab to value v, with the fraction clamped to 0..1 so out-of-domain values pin
        /// the grab to a track end; the grab's Y is kept.
        /// </summary>
        void USGP(int si, float v)
        {
            if (si >= 0 && si < _sl.Count)
            {
                var sl = _sl[si];
                float nd = Math.Max(0, Math.Min(1, (v - (float)sl.Min) / ((float)sl.Max - (float)sl.Min)));
                sl.GrabBounds = new RectangleF(sl.Bounds.X + nd * (sl.Bounds.Width - GS), sl.GrabBounds.Y, GS, GS);
            }
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            var c = Owner as Trackball_Controller;

            // Slider drag: the new grab X is the start grab X plus the mouse travel, mapped to a
            // value and wrapped. Example: domain -180..180, track 105, grab at 48.5 (value 0),
            // mouse +24.25 gives 0.75, i.e. 90.
            if (_ds >= 0)
            {
                if (c != null && c.Radio1[_ds]) return GH_ObjectResponse.Ignore;
                // Undo is recorded on the first move rather than on mouse down, so a click without
                // movement leaves no undo entry.
                if (!_undoRecordedForDrag && c != null)
                {
                    c.RecordUndoEvent("Slider Drag");
                    _undoRecordedForDrag = true;
                }
                Instances.CursorServer.AttachCursor(sender, "GH_NumericSlider");
                var sl = _sl[_ds];
                float dm = e.CanvasLocation.X - _msx, nx = _dsx + dm;
                float wr = sl.Bounds.Width - GS;
                float nnd = (nx - sl.Bounds.X) / wr;
                double nv = sl.Min + nnd * (sl.Max - sl.Min);
                double oV = sl.Value;
                nv = WrapValue(nv, sl.Min, sl.Max);
                var r = sl.Max - sl.Min;
                // A jump of more than half the range means the value wrapped past an end; the
                // cursor is warped to the grab's new screen position and the drag anchors reset
                // there, so further motion continues from the wrapped side.
                if (Math.Abs(nv - oV) > r * 0.5)
                {
                    float nnx = (float)((nv - sl.Min) / (sl.Max - sl.Min));
                    float ax = sl.Bounds.X + nnx * wr + GS / 2;
                    float ay = sl.GrabBounds.Y + sl.GrabBounds.Height / 2;
                    var sp = new PointF(ax, ay);
                    var sl2 = sender.Viewport.ProjectPoint(sp);
                    Control ctrl = sender;
                    if (ctrl != null)
                    {
                        Cursor.Position = ctrl.PointToScreen(System.Drawing.Point.Round(sl2));
                        _msx = ax;
                        _dsx = ax - GS / 2;
                    }
                }
                sl.Value = nv;
                float nnnd = (float)((nv - sl.Min) / (sl.Max - sl.Min));
                float nwg = sl.Bounds.X + nnnd * wr;
                sl.GrabBounds = new RectangleF(nwg, sl.GrabBounds.Y, GS, GS);
                if (c != null)
                {
                    switch (_ds)
                    {
                        case 0: c.SliderValue1 = nv; break;
                        case 1: c.SliderValue2 = nv; break;
                        case 2: c.SliderValue3 = nv; break;
                    }
                    USFS();
                }
                Owner.ExpireSolution(true);
                return GH_ObjectResponse.Ignore;
            }
            // Sphere drag: 0.008 rad per canvas unit; horizontal motion adds heading and vertical
            // motion subtracts pitch because canvas Y grows downward. Example: 50 units to the
            // right adds 0.4 rad, about 22.9°.
            if (_sid && c != null)
            {
                if (!_undoRecordedForDrag)
                {
                    c.RecordUndoEvent("Sphere Drag");
                    _undoRecordedForDrag = true;
                }
                float dsx = e.CanvasLocation.X - _spx;
                float dsy = e.CanvasLocation.Y - _spy;
                float sns = 0.008f;

                float scx = _vb.Right - _cr;
                float scy = _vb.Y + _vb.Height / 2;
                float sr = _cr - 6;

                float dcx = e.CanvasLocation.X - scx;
                float dcy = e.CanvasLocation.Y - scy;
                float cd = (float)Math.Sqrt(dcx * dcx + dcy * dcy);


                if (!c.Radio1[0]) _st += dsx * sns;
                if (!c.Radio1[1]) _sp -= dsy * sns;


                // Leaving the sphere warps the cursor to the opposite side at 70% of the radius
                // (angle + π) and resets the anchor there, so dragging can go on indefinitely.
                // Example: exiting at the right edge lands left of centre.
                if (cd > sr)
                {
                    float wa = (float)Math.Atan2(dcy, dcx) + (float)Math.PI;
                    if (wa > Math.PI) wa -= (float)(2 * Math.PI);
                    if (wa < -Math.PI) wa += (float)(2 * Math.PI);


                    float or = sr * 0.7f;
                    float wax = scx + or * (float)Math.Cos(wa);
                    float way = scy + or * (float)Math.Sin(wa);

                    var ws = new PointF(wax, way);
                    var ss = sender.Viewport.ProjectPoint(ws);
                    Control ctrl = sender;
                    if (ctrl != null)
                    {
                        Cursor.Position = ctrl.PointToScreen(System.Drawing.Point.Round(ss));
                        _spx = wax; _spy = way;
                    }
                }
                else
                {

                    _spx = e.CanvasLocation.X;
                    _spy = e.CanvasLocation.Y;
                }

                // URFS turns the angle change into slider values; both grabs are then repositioned
                // and the canvas redrawn at once.
                URFS();
                USGP(0, (float)c.SliderValue1);
                USGP(1, (float)c.SliderValue2);
                Owner.ExpireSolution(true);
                sender.Invalidate();
                return GH_ObjectResponse.Handled;
            }
            // Ring drag: the angle change since the last move is wrapped into ±π so crossing
            // Atan2's seam does not jump a full turn, then taken as a fraction of a turn times the
            // roll range. Example: a quarter turn with range 360 adds 90.
            if (_drag && c != null && !c.Radio1[2])
            {
                if (!_undoRecordedForDrag)
                {
                    c.RecordUndoEvent("Ring Drag");
                    _undoRecordedForDrag = true;
                }
                float dcx = _vb.Right - _cr, dcy = _vb.Y + _vb.Height / 2;
                float cd = e.CanvasLocation.X - dcx, cdd = e.CanvasLocation.Y - dcy;
                float cMA = (float)Math.Atan2(cdd, cd);
                float dA = cMA - _lma;
                while (dA > Math.PI) dA -= (float)(2 * Math.PI);
                while (dA < -Math.PI) dA += (float)(2 * Math.PI);
                float dAD = dA * 180 / (float)Math.PI;
                float mts = dAD / 360.0f;

                var rangeR = c.RollDomain.Max - c.RollDomain.Min;
                double dv = mts * rangeR;
                double nvR = WrapValue(c.SliderValue3 + dv, c.RollDomain.Min, c.RollDomain.Max);
                // Changes of 0.01 or less are skipped, yet _lma still advances below, so these
                // small motions are dropped rather than summed.
                if (Math.Abs(nvR - c.SliderValue3) > 0.01f)
                {
                    _sl[2].Value = nvR;
                    c.SliderValue3 = nvR;
                    USGP(2, (float)nvR);
                    Owner.ExpireSolution(true);
                    sender.Invalidate();
                }
                _lma = cMA;
                return GH_ObjectResponse.Handled;
            }
            // Hover with no drag active: slider cursor over a grab, open hand over an active dial
            // zone, otherwise the default cursor is restored once.
            if (!_sid && !_drag && _ds < 0)
            {
                float dcx = _vb.Right - _cr, dcy = _vb.Y + _vb.Height / 2;
                float deX = e.CanvasLocation.X - dcx;
                float deY = e.CanvasLocation.Y - dcy;
                double dis = Math.Sqrt(deX * deX + deY * deY);
                float sr = _cr - 6, ir = _cr - 10, or = _cr + 2;
                bool nl = dis <= sr && c != null && (!c.Radio1[0] || !c.Radio1[1]);
                bool rl = dis >= ir && dis <= or && (c == null || !c.Radio1[2]);
                bool siH = false;
                for (int i = 0; i < _sl.Count; i++)
                {
                    var sr2 = _sl[i].GrabBounds;
                    float ssX = sr2.X + sr2.Width / 2, ssY = sr2.Y + sr2.Height / 2;
                    float srr = sr2.Width / 2;
                    if (IPC(e.CanvasLocation, ssX, ssY, srr))
                    {
                        siH = true;
                        break;
                    }
                }
                if (siH)
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_NumericSlider");
                    _cursorSet = true;
                    return GH_ObjectResponse.Handled;
                }
                else if (nl || rl)
                {
                    if (!_cursorSet)
                    {
                        Instances.CursorServer.AttachCursor(sender, "GH_HandOpen");
                        _cursorSet = true;
                    }
                    return GH_ObjectResponse.Handled;
                }
                else
                {
                    if (_cursorSet)
                    {
                        Instances.CursorServer.AttachCursor(sender, "GH_Cursor");
                        _cursorSet = false;
                    }
                }
            }
            return base.RespondToMouseMove(sender, e);
        }
        /// <summary>
        /// Mouse up ends whichever gesture is active, clears the undo flag and picks a cursor from
        /// where the mouse now is.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_ds >= 0)
            {
                _ds = -1;
                _undoRecordedForDrag = false;
                Owner.ExpireSolution(true);

                float cx = _vb.Right - _cr;
                float cy = _vb.Y + _vb.Height / 2;
                float dx = e.CanvasLocation.X - cx;
                float dy = e.CanvasLocation.Y - cy;
                double d = Math.Sqrt(dx * dx + dy * dy);
                float sr = _cr - 6;
                float ir = _cr - 10;
                float or = _cr + 2;
                var c = Owner as Trackball_Controller;
                bool io = false;
                for (int i = 0; i < _sl.Count; i++)
                {
                    var sr2 = _sl[i].GrabBounds;
                    float sx = sr2.X + sr2.Width / 2;
                    float sy = sr2.Y + sr2.Height / 2;
                    float sr3 = sr2.Width / 2;
                    if (IPC(e.CanvasLocation, sx, sy, sr3))
                    {
                        io = true;
                        break;
                    }
                }

                // Same active dial zones as on mouse down: sphere within _cr - 6 when heading or
                // pitch is unlocked, ring band _cr - 10 to _cr + 2 when roll is unlocked.
                bool nl = (d <= sr && c != null && (!c.Radio1[0] || !c.Radio1[1])) || (d >= ir && d <= or && (c == null || !c.Radio1[2]));

                if (io)
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_NumericSlider");
                    _cursorSet = true;
                }
                else if (nl)
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_HandOpen");
                    _cursorSet = true;
                }
                else
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_Cursor");
                    _cursorSet = false;
                }
                return GH_ObjectResponse.Release;
            }
            if (_sid)
            {
                _sid = false;
                _undoRecordedForDrag = false;

                var cx = _vb.Right - _cr;
                var cy = _vb.Y + _vb.Height / 2;
                var dx = e.CanvasLocation.X - cx;
                var d = e.CanvasLocation.Y - cy;
                var dist = Math.Sqrt(dx * dx + d * d);
                // Only the sphere zone counts here, so releasing over the ring band after a sphere
                // drag shows the default cursor.
                var ir = _cr - 6;

                if (dist <= ir)
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_HandOpen");
                    _cursorSet = true;
                }
                else
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_Cursor");
                    _cursorSet = false;
                }
                return GH_ObjectResponse.Release;
            }
            if (_drag)
            {
                _drag = false;
                _undoRecordedForDrag = false;
                // Clears the ring anchor; the next ring drag sets a fresh one on mouse down.
                _lma = 0;

                float cx = _vb.Right - _cr;
                float cy = _vb.Y + _vb.Height / 2;
                float dx = e.CanvasLocation.X - cx;
                float dy = e.CanvasLocation.Y - cy;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                float ir = _cr - 10;
                float or = _cr + 2;

                if (dist >= ir && dist <= or)
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_HandOpen");
                    _cursorSet = true;
                }
                else
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_Cursor");
                    _cursorSet = false;
                }
                Owner.ExpireSolution(true);
                return GH_ObjectResponse.Release;
            }
            return base.RespondToMouseUp(sender, e);
        }
        /// <summary>
        /// Nothing is drawn without a Trackball_Controller owner because the buttons need its Radio
        /// flags.
        /// </summary>
        void RIS(Graphics g, int fadeAlpha = 255)
        {
            var c = Owner as Trackball_Controller;

            if (c == null)
            {
                return;
            }
            for (int i = 0; i < _sl.Count; i++)
            {
                var sl = _sl[i];
                float ths = 3;
                float tx = sl.GrabBounds.X + sl.GrabBounds.Width / 2;
                float ty = sl.GrabBounds.Y + sl.GrabBounds.Height / 2;

                using (var sp = new Pen(Color.FromArgb(fadeAlpha * 120 / 255, Color.Gray), 1))
                {
                    sp.StartCap = sp.EndCap = LineCap.Round;
                    float th = sl.Bounds.Y + sl.Bounds.Height / 2;
                    float sx = sl.Bounds.X + ths, ex = sl.Bounds.Right - ths;
                    g.DrawLine(sp, sx, th, ex, th);
                    // Tall ticks (5) mark both ends and the middle; four short ticks (3) split
                    // each half into fifths.
                    float tcl = 5, mth = 3;
                    float cx_ = (sx + ex) / 2;
                    foreach (var x in new[] { sx, cx_, ex })
                        g.DrawLine(sp, x, th - tcl, x, th);
                    float ss = (cx_ - sx) / 5;
                    for (int j = 1; j <= 4; j++)
                    {
                        g.DrawLine(sp, cx_ - j * ss, th - mth, cx_ - j * ss, th);
                        g.DrawLine(sp, cx_ + j * ss, th - mth, cx_ + j * ss, th);
                    }
                }

                // The drawn grab has radius 3, inside the hit area of radius GS / 2 = 4.
                float hgs = ths;
                var sr = new RectangleF(tx - hgs, ty - hgs, hgs * 2, hgs * 2);
                using (var sb = new SolidBrush(Color.FromArgb(fadeAlpha, Color.White))) using (var sep = new Pen(Color.FromArgb(fadeAlpha, Color.Black), 2))
                    {
                        g.FillEllipse(sb, sr);
                        g.DrawEllipse(sep, sr);
                    }

                DST(g, sl.Name, new PointF(sl.Bounds.X - 10, ty), StringAlignment.Far, 8f, fadeAlpha);
                double th2 = (sl.Min + sl.Max) / 2;
                // The value label sits on the side away from the nearer end: at or above the
                // domain midpoint it ends left of the grab, below it starts right of it, so it
                // stays over the track.
                float pd = sl.Value >= th2 ? tx - ths - 2 : tx + ths + 2;
                StringAlignment ta = sl.Value >= th2 ? StringAlignment.Far : StringAlignment.Near;
                // Builds a format such as "{0:F1}" from the slider's Decimals.
                DST(g, string.Format($"{{0:F{sl.Decimals}}}", sl.Value), new PointF(pd, ty), ta, 8f, fadeAlpha);

                float sx2 = sl.Bounds.Right + 20;
                float sy2 = sl.Bounds.Y + sl.Bounds.Height / 2;
                DRB(g, sx2, sy2, c.Radio1[i], fadeAlpha);
                DRB(g, sx2 + 16, sy2, c.Radio2[i], fadeAlpha);
            }
        }

        /// <summary>
        /// Button circle of radius 6 with a 3.5-radius black dot when st is true; non-finite
        /// positions are skipped so GDI+ gets no invalid rectangle.
        /// </summary>
        void DRB(Graphics g, float x, float y, bool st, int fadeAlpha = 255)
        {
            float r = 6;
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y))
            {
                return;
            }
            var br = new RectangleF(x - r, y - r, r * 2, r * 2);

            using (var sb = new SolidBrush(Color.FromArgb(fadeAlpha, Color.White)))
                g.FillEllipse(sb, br);
            using (var sp = new Pen(Color.FromArgb(fadeAlpha, Color.Black), 1))
                g.DrawEllipse(sp, br);

            if (st)
            {
                float ir = 3.5f;
                var ir2 = new RectangleF(x - ir, y - ir, ir * 2, ir * 2);
                using (var sb = new SolidBrush(Color.FromArgb(fadeAlpha, Color.Black)))
                    g.FillEllipse(sb, ir2);
            }
        }

        /// <summary>
        /// Dial disc flush with the right edge, diameter equal to the component height. Example _cr
        /// = 34: or = 32, major ticks from 32 to 28, minor ticks to 30, sphere radius 26, slightly
        /// under the 28 used for sphere hit tests.
        /// </summary>
        void RCi(Graphics g, GH_PaletteStyle st, int fadeAlpha = 255)
        {
            float s = _cr * 2;
            var b = new RectangleF(_vb.Right - s, _vb.Y + (_vb.Height - s) / 2, s, s);
            using (var sb = new SolidBrush(st.Fill))
                g.FillEllipse(sb, b);
            using (var sp = new Pen(st.Edge, 1))
                g.DrawEllipse(sp, b);

            var ib = RectangleF.Inflate(b, -1, -1);
            using (var gb = new LinearGradientBrush(RectangleF.FromLTRB(ib.Left, ib.Top - 0.5f, ib.Right, ib.Bottom + 0.5f),
                Color.FromArgb(204, Color.White), Color.FromArgb(13, Color.White), LinearGradientMode.Vertical))
            using (var gr = new Pen(gb, 1))
                g.DrawEllipse(gr, ib);

            float cx = b.Left + b.Width / 2, cy = b.Top + b.Height / 2;
            float or = b.Width / 2 - 2,
                  ir = or - 4,
                  mn = or - 2,
                  sr = or - 6;

            var sph = new RectangleF(cx - sr, cy - sr, sr * 2, sr * 2);
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(sph);
                using (var pg = new PathGradientBrush(gp))
                {
                    pg.CenterColor = Color.FromArgb(255, 200, 200, 200); pg.SurroundColors = new[] { Color.FromArgb(255, 120, 120, 120) };
                    pg.FocusScales = new PointF(0.5f, 0.5f);
                    g.FillEllipse(pg, sph);
                }
            }

            RSphere(g, cx, cy, sr, fadeAlpha);

            using (var rp = new Pen(Color.FromArgb(fadeAlpha * 150 / 255, 150, 150, 150), 1))
            {
                // Twelve major ticks 30° apart starting at the top (-π/2), with four minor ticks
                // between each pair every 6°, all turned by the roll angle.
                int nm = 12, nt = 4;
                float cr = 0;

                var c = Owner as Trackball_Controller;
                if (c != null)
                {
                    cr = (float)RollToPhysicalRad(c);
                }

                for (int i = 0; i < nm; i++)
                {
                    double ma = i * (2 * Math.PI / nm) - Math.PI / 2 + cr;
                    float ox = cx + (float)((or) * Math.Cos(ma));
                    float oy = cy + (float)((or) * Math.Sin(ma));
                    float ix = cx + (float)((ir) * Math.Cos(ma));
                    float iy = cy + (float)((ir) * Math.Sin(ma));
                    g.DrawLine(rp, ox, oy, ix, iy);

                    // For the last major tick (i = 11) the next index wraps to 0, making the
                    // difference -11π/6; adding 2π restores the π/6 gap.
                    double na = ((i + 1) % nm) * (2 * Math.PI / nm) - Math.PI / 2 + cr;
                    double ad = na - ma;
                    if (ad <= 0) ad += 2 * Math.PI;
                    double aI = ad / (nt + 1);
                    for (int j = 1; j <= nt; j++)
                    {
                        double ta = ma + j * aI;
                        float tox = cx + (float)((or) * Math.Cos(ta));
                        float toy = cy + (float)((or) * Math.Sin(ta));
                        float tix = cx + (float)(mn * Math.Cos(ta));
                        float tiy = cy + (float)(mn * Math.Sin(ta));
                        g.DrawLine(rp, tox, toy, tix, tiy);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a rim highlight along the path, white fading from alpha 240 at the top to 13 at
        /// the bottom; the gradient rectangle is widened half a unit each way so its end colours
        /// fall just outside the stroke.
        /// </summary>
        void DWB(Graphics g, GraphicsPath ip)
        {
            var b = ip.GetBounds();

            using (var gb = new LinearGradientBrush(RectangleF.FromLTRB(b.Left, b.Top - 0.5f, b.Right, b.Bottom + 0.5f),
                Color.FromArgb(240, Color.White), Color.FromArgb(13, Color.White), LinearGradientMode.Vertical))
            using (var pn = new Pen(gb, 1))
                g.DrawPath(pn, ip);
        }

        /// <summary>
        /// Capsule outline: small left corners of radius max(3 - of, 0.5) and a semicircular right
        /// end whose diameter is the height, which holds the dial. Example: of = 1.5 gives 1.5-unit
        /// corners.
        /// </summary>
        GraphicsPath CCP(RectangleF b, float of = 0) { float h = b.Height / 2, ar = (float)Math.Max(3 - of, 0.5); var p = new GraphicsPath(); p.AddArc(b.Left, b.Top, ar * 2, ar * 2, 180, 90); p.AddLine(b.Left + ar, b.Top, b.Right - h, b.Top); p.AddArc(b.Right - h * 2, b.Top, h * 2, b.Height, 270, 180); p.AddLine(b.Right - h, b.Bottom, b.Left + ar, b.Bottom); p.AddArc(b.Left, b.Bottom - ar * 2, ar * 2, ar * 2, 90, 90); p.CloseFigure(); return p; }

        /// <summary>
        /// Draws a node for every input at the left edge or every output at the right edge.
        /// </summary>
        void RN(Graphics g, bool inp)
        {
            float x = inp ? _vb.Left : _cb.Right;
            foreach (var p in inp ? Owner.Params.Input : Owner.Params.Output)
                if (p.Attributes != null) RNo(g, x, p.Attributes.Pivot.Y);
        }

        void RNo(Graphics g, float x, float y)
        {
            var r = new RectangleF(x - 4, y - 4, 8, 8);
            g.FillEllipse(Brushes.White, r);
            g.DrawEllipse(new Pen(Color.Black, 2), r);
        }

        /// <summary>
        /// Input nicknames are drawn left-aligned 8 units inside the left edge, level with each
        /// parameter's pivot.
        /// </summary>
        void RPN(Graphics g)
        {
            foreach (var p in Owner.Params.Input)
                if (p.Attributes != null && !string.IsNullOrEmpty(p.NickName))
                    DS(g, p.NickName, new PointF(_vb.Left + 8, p.Attributes.Pivot.Y), StringAlignment.Near);
        }

        void DS(Graphics g, string t, PointF p, StringAlignment al)
        {
            using (var gp = new GraphicsPath())
            {
                using (var sf = new StringFormat { Alignment = al, LineAlignment = StringAlignment.Center })
                {
                    gp.AddString(t, GH_FontServer.Standard.FontFamily, (int)GH_FontServer.Standard.Style,
                        GH_FontServer.Standard.SizeInPoints * g.DpiY / 72f, p, sf);
                    g.FillPath(Brushes.Black, gp);
                }
            }
        }

        /// <summary>
        /// Rebuilds all three SliderData from the controller's current domains and values, keeps
        /// each track's Bounds, then recomputes the grab X; the indexing assumes the three entries
        /// made by InitSl.
        /// </summary>
        public void SyncSliders()
        {
            var c = Owner as Trackball_Controller;
            if (c != null)
            {
                _sl[0] = new SliderData("Heading", c.HeadingDomain.Min, c.HeadingDomain.Max, c.SliderValue1, 1) { Bounds = _sl[0].Bounds };
                _sl[1] = new SliderData("Pitch", c.PitchDomain.Min, c.PitchDomain.Max, c.SliderValue2, 1) { Bounds = _sl[1].Bounds };
                _sl[2] = new SliderData("Roll", c.RollDomain.Min, c.RollDomain.Max, c.SliderValue3, 1) { Bounds = _sl[2].Bounds };


                for (int i = 0; i < _sl.Count; i++)
                {
                    var sl = _sl[i];
                    float nd = (float)((sl.Value - sl.Min) / (sl.Max - sl.Min));
                    sl.GrabBounds = new RectangleF(sl.Bounds.X + nd * (sl.Bounds.Width - GS), sl.GrabBounds.Y, GS, GS);
                }
            }
        }
    }
}
