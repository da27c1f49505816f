/*
 * Draws and drives an interactive joystick inside a Grasshopper component capsule. Layout fixes
 * the capsule height and widens it to fit the ring. Render reads StickX/StickY from the owning
 * Joystick and paints the ring, the base plate and a wireframe ball that tilts with the stick. A
 * left press inside the ring starts a drag. Each move maps the cursor offset to stick values in
 * [-1, 1], applies the axis lock and orthogonal snapping, and expires the solution. While dragging
 * with auto-return on, a threading timer adds StickX·RateSpeed·dt into AccumulatedX/Y on the UI
 * thread, and mouse up ends the drag and recenters the stick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Geometry;

namespace StreetDataInsight
{

public class Joystick_Attributes : GH_ComponentAttributes
{
    /// <summary>
    /// SH is added to the ring diameter as horizontal padding when Layout computes the minimum
    /// width.
    /// </summary>
    private const float SH = 12, SS = 6;
    private const int TrackballSliderCount = 3;
    private const float HeightMargin = 20f;
    /// <summary>
    /// Fixed capsule height: through ComputeTrackballRadii it gives a capsule radius of 34, a
    /// sphere radius of 26, a stick radius of 19.5 and a ring outer radius of 34, so the stick can
    /// travel 8 px.
    /// </summary>
    private const float MinCapsuleHeight = 68f;
    private const float RingPadding = 6f;
    /// <summary>
    /// Tracks whether a non-default cursor is attached, so hovering does not reattach the same
    /// cursor on every move and leaving restores the default only once.
    /// </summary>
    private bool _cursorSet;
    private bool _dragging;
    /// <summary>
    /// Ensures one undo record per drag; it is reset on press, release and abort.
    /// </summary>
    private bool _undoRecordedForDrag;
    /// <summary>
    /// Thread-pool timer that drives rate accumulation; null means it is not running, and
    /// StartRateTimer/StopRateTimer rely on that.
    /// </summary>
    private Timer _rateTimer;
    private Stopwatch _rateStopwatch;
    private const int RateTimerIntervalMs = 15;
    /// <summary>
    /// Set on the timer thread and cleared on the UI thread, hence volatile; while it is true,
    /// further ticks are dropped instead of queuing more UI callbacks.
    /// </summary>
    private volatile bool _rateTickPending;

    /// <summary>
    /// Unit-sphere wireframe segments, built once on first draw and reused for every frame.
    /// </summary>
    private List<Rhino.Geometry.Line> _sw;
    /// <summary>
    /// Wireframe tilt at full stick deflection in either axis.
    /// </summary>
    private const float MaxStickTiltDeg = 22f;

    private static double D2R(double deg) => deg * Math.PI / 180.0;

    public Joystick_Attributes(Joystick owner) : base(owner) { }

    /// <summary>
    /// Stops any rate accumulation and marks the layout stale, so the next redraw reflects the
    /// owner's current stick values.
    /// </summary>
    public void SyncStick()
    {
        StopRateTimer();
        ExpireLayout();
    }

    /// <summary>
    /// Derives all circle sizes from the capsule height: height 68 gives a capsule radius of 34, a
    /// sphere of 34-8=26, a stick of 26·0.75=19.5 and a ring of 34, so the ring band is always 8 px
    /// wide.
    /// </summary>
    private static void ComputeTrackballRadii(float height, out float sphereRadius, out float stickVisualRadius, out float ringOuterRadius)
    {
        float capsuleRadius = height / 2f;
        sphereRadius = capsuleRadius - 8f;
        stickVisualRadius = sphereRadius * 0.75f;
        ringOuterRadius = capsuleRadius;
    }

    /// <summary>
    /// Horizontal center comes from the inner bounds and vertical center from the outer Bounds;
    /// Layout forces both heights to MinCapsuleHeight, so the ring is centered in the capsule.
    /// </summary>
    private void GetGeometry(out float cx, out float cy, out float sphereRadius, out float stickVisualRadius, out float ringOuterRadius)
    {
        float w = m_innerBounds.Width, h = m_innerBounds.Height;
        cx = m_innerBounds.X + w / 2f;
        cy = Bounds.Y + Bounds.Height / 2f;
        ComputeTrackballRadii(h, out sphereRadius, out stickVisualRadius, out ringOuterRadius);
    }

    /// <summary>
    /// Maximum stick travel equals the ring band width, floored at 1 so the divisions in mouse move
    /// and wireframe normalization never divide by zero.
    /// </summary>
    private static float GetMaxStickOffset(float sphereRadius, float ringOuterRadius) => Math.Max(1f, ringOuterRadius - sphereRadius);

    /// <summary>
    /// Inclusive point-in-circle test that compares squared distances, so no square root is needed.
    /// </summary>
    private static bool IPC(PointF p, float cx, float cy, float r)
    {
        float dx = p.X - cx, dy = p.Y - cy;
        return dx * dx + dy * dy <= r * r;
    }

    protected override void Layout()
    {
        base.Layout();

        var rect = m_innerBounds;

        // Height is forced before the radii are computed, so the minimum width always matches the
        // fixed ring: 34·2 + 12 = 80 px.
        rect.Height = MinCapsuleHeight;
        ComputeTrackballRadii(rect.Height, out float _, out float _, out float ringOuterRadius);
        float minW = ringOuterRadius * 2f + SH;
        if (rect.Width < minW)
            rect.Width = minW;

        m_innerBounds = rect;
        // Parameters are laid out against the resized inner rectangle, so their grips sit beside
        // the widened body.
        LayoutInputParams(Owner, m_innerBounds);
        LayoutOutputParams(Owner, m_innerBounds);
        Bounds = LayoutBounds(Owner, m_innerBounds);

        // LayoutBounds can grow the capsule when there are many parameters; the height is clamped
        // back to the fixed value, and the grips are then respaced to fit it.
        if (Math.Abs(Bounds.Height - MinCapsuleHeight) > 0.01f)
        {
            var b = Bounds; b.Height = MinCapsuleHeight; Bounds = b;
            RecenterParamPivots(Owner.Params.Input);
            RecenterParamPivots(Owner.Params.Output);
        }
    }

    /// <summary>
    /// Spaces parameters evenly down the capsule at Height/(count+1) steps, keeping each X and
    /// size: two inputs in a 68 px capsule land at Y+22.67 and Y+45.33.
    /// </summary>
    private void RecenterParamPivots(IList<IGH_Param> parameters)
    {
        int count = parameters.Count;
        for (int i = 0; i < count; i++)
        {
            var param = parameters[i];
            // A parameter without attributes is skipped but still counts toward the spacing.
            if (param.Attributes == null) continue;

            float pivotX = param.Attributes.Pivot.X;
            float pivotY = Bounds.Y + Bounds.Height / (count + 1f) * (i + 1f);

            param.Attributes.Pivot = new PointF(pivotX, pivotY);
            var bounds = param.Attributes.Bounds;
            param.Attributes.Bounds = new RectangleF(bounds.X, pivotY - bounds.Height / 2f, bounds.Width, bounds.Height);
        }
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);

        // Custom drawing happens only on the Objects channel, and is skipped once the zoom fade
        // has fully hidden details.
        if (channel != GH_CanvasChannel.Objects) return;
        if (GH_Canvas.ZoomFadeLow <= 0) return;

        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        GetGeometry(out float cx, out float cy, out float sphereRadius, out float stickVisualRadius, out float ringOuterRadius);

        float maxStickOffset = GetMaxStickOffset(sphereRadius, ringOuterRadius);
        var joystick = Owner as Joystick;
        // Stick values map linearly to pixel offsets: StickX 0.5 with an 8 px travel gives 4 px
        // right; Y is negated because screen Y grows downward.
        float stickOffsetX = joystick != null ? (float)(joystick.StickX * maxStickOffset) : 0f;
        float stickOffsetY = joystick != null ? (float)(-joystick.StickY * maxStickOffset) : 0f;

        // The palette style follows the selection, lock and hidden state, so the ring and plate
        // colors match ordinary capsules.
        var style = GH_CapsuleRenderEngine.GetImpliedStyle(GH_CapsuleRenderEngine.GetImpliedPalette(Owner), Selected, Owner.Locked, ((IGH_PreviewObject)Owner).Hidden);
        DrawTrackball(graphics, style, cx, cy, sphereRadius, stickVisualRadius, ringOuterRadius, GH_Canvas.ZoomFadeLow, stickOffsetX, stickOffsetY);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (e.Button != System.Windows.Forms.MouseButtons.Left)
            return base.RespondToMouseDown(sender, e);

        // Pressing anywhere within the ring's outer radius, not just on the stick, begins a drag.
        GetGeometry(out float cx, out float cy, out float _, out float _, out float ringOuterRadius);

        float dx = e.CanvasLocation.X - cx, dy = e.CanvasLocation.Y - cy;
        double dist = Math.Sqrt(dx*dx + dy*dy);

        if (dist <= ringOuterRadius)
        {
            _dragging = true;
            _undoRecordedForDrag = false;
            var joystick = Owner as Joystick;
            // The rate timer runs only with auto-return on; otherwise the stick position itself is
            // the output and nothing accumulates.
            if (joystick != null && joystick.AutoReturnToCenter)
                StartRateTimer();
            Instances.CursorServer.AttachCursor(sender, "GH_HandClosed");
            _cursorSet = true;
            return GH_ObjectResponse.Handled;
        }

        if (Bounds.Contains(e.CanvasLocation))
            return base.RespondToMouseDown(sender, e);

        foreach (var param in Owner.Params.Output.Concat(Owner.Params.Input))
        {
            if (param.Attributes == null) continue;
            if (param.Attributes.Bounds.Contains(e.CanvasLocation))
                return base.RespondToMouseDown(sender, e);
        }

        return base.RespondToMouseDown(sender, e);
    }

    /// <summary>
    /// ExpireSolution(true) expires the owner and requests a new solution, so every stick change
    /// propagates downstream.
    /// </summary>
    private void ScheduleRecompute(Joystick owner)
    {
        owner?.ExpireSolution(true);
    }

    /// <summary>
    /// Idempotent; the first tick fires after 15 ms and then every 15 ms, with the stopwatch
    /// measuring real elapsed time between ticks.
    /// </summary>
    private void StartRateTimer()
    {
        if (_rateTimer != null) return;
        _rateStopwatch = Stopwatch.StartNew();
        _rateTimer = new Timer(RateTimer_Tick, null, RateTimerIntervalMs, RateTimerIntervalMs);
    }

    /// <summary>
    /// Nulling the stopwatch as well makes any tick already running or any queued UI callback bail
    /// out instead of accumulating.
    /// </summary>
    private void StopRateTimer()
    {
        if (_rateTimer == null) return;
        _rateTimer.Dispose();
        _rateTimer = null;
        _rateStopwatch = null;
    }

    private void RateTimer_Tick(object state)
    {
        // The stopwatch is read into a local so a concurrent StopRateTimer cannot null it partway
        // through this tick.
        var sw = _rateStopwatch;
        if (sw == null) return;
        // A dropped tick does not restart the stopwatch, so the next accepted tick's dt includes
        // the skipped time and no travel is lost.
        if (_rateTickPending) return;
        _rateTickPending = true;
        double dt = sw.Elapsed.TotalSeconds;
        sw.Restart();
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                var joystick = Owner as Joystick;
                // Re-checked on the UI thread because the drag may have ended between the tick and
                // this callback running.
                if (joystick == null || !_dragging || _rateStopwatch == null)
                {
                    StopRateTimer();
                    return;
                }

                // Integrates stick velocity: StickX 0.5, RateSpeed 10 and dt 0.015 s add 0.075 to
                // AccumulatedX.
                joystick.AccumulatedX += joystick.StickX * joystick.RateSpeed * dt;
                joystick.AccumulatedY += joystick.StickY * joystick.RateSpeed * dt;

                ScheduleRecompute(joystick);
            }
            catch (Exception ex)
            {
                // Any failure ends the drag and frees the stick rather than letting the timer keep
                // failing every 15 ms.
                AbortDrag(ex);
            }
            finally
            {
                // Cleared in finally so later ticks can run even after an exception.
                _rateTickPending = false;
            }
        });
    }

    /// <summary>
    /// Resets all drag state, restores the default cursor on the given canvas or the active one,
    /// and leaves a warning on the component that includes the exception message.
    /// </summary>
    private void AbortDrag(Exception ex, GH_Canvas sender = null)
    {
        _dragging = false;
        _undoRecordedForDrag = false;
        StopRateTimer();

        var canvas = sender ?? Grasshopper.Instances.ActiveCanvas;
        if (canvas != null)
        {
            Instances.CursorServer.AttachCursor(canvas, "GH_Cursor");
            canvas.Invalidate();
        }
        _cursorSet = false;

        var joystick = Owner as Joystick;
        if (joystick != null)
            joystick.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Joystick: se abortó el arrastre por un error interno (" + ex.Message + "). El stick quedó liberado.");
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        var joystick = Owner as Joystick;

        if (_dragging && joystick != null)
        {
            try
            {
                // Undo is recorded on the first move rather than on press, so a click without
                // movement leaves no undo entry.
                if (!_undoRecordedForDrag)
                {
                    joystick.RecordUndoEvent("Joystick Drag");
                    _undoRecordedForDrag = true;
                }

                GetGeometry(out float cx, out float cy, out float sphereRadius, out float _, out float ringOuterRadius);
                float maxStickOffset = GetMaxStickOffset(sphereRadius, ringOuterRadius);

                float dx = e.CanvasLocation.X - cx;
                float dy = e.CanvasLocation.Y - cy;
                float dist = (float)Math.Sqrt(dx*dx + dy*dy);

                // Clamps the cursor to a circle of radius maxStickOffset while keeping its
                // direction: with an 8 px travel, a cursor 16 px right becomes dx 8, so rawX is 1.
                if (dist > maxStickOffset)
                {
                    float scale = maxStickOffset / dist;
                    dx *= scale;
                    dy *= scale;
                }

                double rawX = dx / maxStickOffset;
                // Negated so that dragging up gives a positive StickY.
                double rawY = -dy / maxStickOffset;

                if (joystick.AxisLock == JoystickAxisLock.LockX)
                    rawX = 0;
                else if (joystick.AxisLock == JoystickAxisLock.LockY)
                    rawY = 0;

                // Keeps only the dominant axis, and ties go to X: (0.6, 0.8) becomes (0, 0.8).
                if (joystick.OrthogonalOnly)
                {
                    if (Math.Abs(rawX) >= Math.Abs(rawY))
                        rawY = 0;
                    else
                        rawX = 0;
                }

                joystick.StickX = rawX;
                joystick.StickY = rawY;

                Instances.CursorServer.AttachCursor(sender, "GH_HandClosed");
                _cursorSet = true;

                ScheduleRecompute(joystick);
                sender.Invalidate();
                // Capture keeps move and up events routed here for the rest of the drag.
                return GH_ObjectResponse.Capture;
            }
            catch (Exception ex)
            {
                // On failure the capture is released, so the canvas stops sending drag events.
                AbortDrag(ex, sender);
                return GH_ObjectResponse.Release;
            }
        }
        else
        {
            // Hover feedback uses the sphere radius, which is smaller than the ring radius that
            // starts a drag on press.
            GetGeometry(out float cx, out float cy, out float sphereRadius, out float _, out float _);
            bool overStick = IPC(e.CanvasLocation, cx, cy, sphereRadius);

            if (overStick)
            {
                if (!_cursorSet)
                {
                    Instances.CursorServer.AttachCursor(sender, "GH_HandOpen");
                    _cursorSet = true;
                }
                return GH_ObjectResponse.Capture;
            }
            // Restores the default cursor only once, after the pointer leaves the sphere.
            if (_cursorSet)
            {
                Instances.CursorServer.AttachCursor(sender, "GH_Cursor");
                _cursorSet = false;
            }
            return base.RespondToMouseMove(sender, e);
        }
    }

    /// <summary>
    /// Ends the drag, stops accumulation, recenters the stick if auto-return is on, and picks an
    /// open hand or the default cursor depending on whether the release is inside the ring.
    /// </summary>
    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (_dragging)
        {
            _dragging = false;
            _undoRecordedForDrag = false;
            StopRateTimer();

            var joystick = Owner as Joystick;
            if (joystick != null && joystick.AutoReturnToCenter)
            {
                joystick.StickX = 0;
                joystick.StickY = 0;
                ScheduleRecompute(joystick);
            }

            GetGeometry(out float cx, out float cy, out float _, out float _, out float ringOuterRadius);
            float dx = e.CanvasLocation.X - cx, dy = e.CanvasLocation.Y - cy;
            double dist = Math.Sqrt(dx*dx + dy*dy);
            if (dist <= ringOuterRadius)
            {
                Instances.CursorServer.AttachCursor(sender, "GH_HandOpen");
                _cursorSet = true;
            }
            else
            {
                Instances.CursorServer.AttachCursor(sender, "GH_Cursor");
                _cursorSet = false;
            }
            sender.Invalidate();
            return GH_ObjectResponse.Release;
        }
        return base.RespondToMouseUp(sender, e);
    }

    /// <summary>
    /// A double-click inside the ring or anywhere on the capsule opens the joystick settings;
    /// anything else goes to the base handler.
    /// </summary>
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        var joystick = Owner as Joystick;
        if (joystick == null) return base.RespondToMouseDoubleClick(sender, e);

        GetGeometry(out float cx, out float cy, out float _, out float _, out float ringOuterRadius);
        float dx = e.CanvasLocation.X - cx, dy = e.CanvasLocation.Y - cy;
        double dist = Math.Sqrt(dx*dx + dy*dy);

        if (dist <= ringOuterRadius)
        {
            joystick.DisplayJoystickSettings();
            return GH_ObjectResponse.Capture;
        }

        if (Bounds.Contains(e.CanvasLocation))
        {
            joystick.DisplayJoystickSettings();
            return GH_ObjectResponse.Capture;
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }

    /// <summary>
    /// Angles run counterclockwise from +X as seen on screen; Y is subtracted because screen Y
    /// grows downward, so 90° is directly above the center.
    /// </summary>
    private static PointF PointOnCircle(float cx, float cy, float radius, float angleDegrees)
    {
        double rad = angleDegrees * Math.PI / 180.0;
        return new PointF(cx + radius * (float)Math.Cos(rad), cy - radius * (float)Math.Sin(rad));
    }

    /// <summary>
    /// Draws two diagonal lines across the ring through the 45°/225° and 135°/315° points, forming
    /// an X; at full fade the alpha is 255·150/255 = 150.
    /// </summary>
    private void DrawQuadrantCross(Graphics g, GH_PaletteStyle style, float cx, float cy, float radius, int fadeAlpha)
    {
        var p0 = PointOnCircle(cx, cy, radius, 45f);
        var p90 = PointOnCircle(cx, cy, radius, 135f);
        var p180 = PointOnCircle(cx, cy, radius, 225f);
        var p270 = PointOnCircle(cx, cy, radius, 315f);

        int alpha = fadeAlpha * 150 / 255;
        using (var pen = new Pen(Color.FromArgb(alpha, 150, 150, 150), 1.0f))
        {
            g.DrawLine(pen, p0, p180);
            g.DrawLine(pen, p90, p270);
        }
    }

    private static PointF VSub(PointF a, PointF b) => new PointF(a.X - b.X, a.Y - b.Y);
    private static PointF VAdd(PointF a, PointF b) => new PointF(a.X + b.X, a.Y + b.Y);
    private static PointF VScale(PointF a, float s) => new PointF(a.X * s, a.Y * s);
    private static float VLength(PointF a) => (float)Math.Sqrt(a.X * a.X + a.Y * a.Y);

    /// <summary>
    /// Returns the zero vector for near-zero input, so coincident polygon points yield zero-length
    /// trims instead of NaN.
    /// </summary>
    private static PointF VNormalize(PointF a)
    {
        float len = VLength(a);
        if (len < 0.00001f) return new PointF(0, 0);
        return VScale(a, 1f / len);
    }

    /// <summary>
    /// Builds a closed polygon path with rounded corners: each vertex is trimmed by r along both
    /// adjacent edges, the trimmed points are joined by straight lines, and the corner becomes a
    /// cubic Bezier with control points two thirds of the way toward the vertex, which equals a
    /// quadratic curve using the vertex as its control point. Fewer than 3 points give an empty
    /// path.
    /// </summary>
    private static GraphicsPath BuildRoundedPolygonPath(PointF[] pts, float cornerRadius)
    {
        var path = new GraphicsPath();
        int n = pts.Length;
        if (n < 3) return path;

        var inPoints = new PointF[n];
        var outPoints = new PointF[n];
        for (int i = 0; i < n; i++)
        {
            var prev = pts[(i - 1 + n) % n];
            var cur = pts[i];
            var next = pts[(i + 1) % n];

            var dirIn = VNormalize(VSub(prev, cur));
            var dirOut = VNormalize(VSub(next, cur));

            float lenIn = VLength(VSub(prev, cur));
            float lenOut = VLength(VSub(next, cur));
            // Caps the corner radius at half the shorter adjacent edge, so trims from the two ends
            // of an edge never overlap.
            float maxR = Math.Min(lenIn, lenOut) * 0.5f;
            float r = Math.Min(cornerRadius, maxR);

            inPoints[i] = VAdd(cur, VScale(dirIn, r));
            outPoints[i] = VAdd(cur, VScale(dirOut, r));
        }

        path.StartFigure();
        for (int i = 0; i < n; i++)
        {
            var cur = pts[i];
            var prevOut = outPoints[(i - 1 + n) % n];
            var curIn = inPoints[i];

            path.AddLine(prevOut, curIn);

            var c1 = VAdd(curIn, VScale(VSub(cur, curIn), 2f / 3f));
            var c2 = VAdd(outPoints[i], VScale(VSub(cur, outPoints[i]), 2f / 3f));
            path.AddBezier(curIn, c1, c2, outPoints[i]);
        }
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Draws a rounded triangle centered on the circle at the given angle, with its tip pointing
    /// radially outward along the angle direction and its base spread along the perpendicular.
    /// </summary>
    private void DrawDirectionalArrow(Graphics g, GH_PaletteStyle style, float cx, float cy, float radius, float angleDegrees, float halfLength, float halfWidth, int fadeAlpha)
    {
        double rad = angleDegrees * Math.PI / 180.0;
        var dir = new PointF((float)Math.Cos(rad), -(float)Math.Sin(rad));
        var perp = new PointF(-dir.Y, dir.X);
        var center = PointOnCircle(cx, cy, radius, angleDegrees);

        var tip  = new PointF(center.X + dir.X * halfLength, center.Y + dir.Y * halfLength);
        var bl   = new PointF(center.X - dir.X * halfLength + perp.X * halfWidth, center.Y - dir.Y * halfLength + perp.Y * halfWidth);
        var bl2  = new PointF(center.X - dir.X * halfLength - perp.X * halfWidth, center.Y - dir.Y * halfLength - perp.Y * halfWidth);
        float cornerRadius = halfWidth * 0.4f;

        using (var path = BuildRoundedPolygonPath(new[] { tip, bl2, bl }, cornerRadius))
        {
            using (var fillBrush = new SolidBrush(Color.FromArgb(fadeAlpha, style.Edge)))
                g.FillPath(fillBrush, path);
            using (var strokePen = new Pen(Color.FromArgb(fadeAlpha * 150 / 255, Color.Black), 0.75f))
                g.DrawPath(strokePen, path);
        }
    }

    /// <summary>
    /// Places the four arrows midway across the ring band: with the default 8 px band they sit at
    /// radius 30 with a half length of 1.76 and a half width of 2.4.
    /// </summary>
    private void DrawDirectionalArrows(Graphics g, GH_PaletteStyle style, float cx, float cy, float sphereRadius, float ringOuterRadius, int fadeAlpha)
    {
        float ringWidth = ringOuterRadius - sphereRadius;
        float arrowRadius = sphereRadius + ringWidth / 2f;
        float halfLength = ringWidth * 0.22f;
        float halfWidth = ringWidth * 0.3f;

        DrawDirectionalArrow(g, style, cx, cy, arrowRadius, 90f, halfLength, halfWidth, fadeAlpha);
        DrawDirectionalArrow(g, style, cx, cy, arrowRadius, 0f, halfLength, halfWidth, fadeAlpha);
        DrawDirectionalArrow(g, style, cx, cy, arrowRadius, 270f, halfLength, halfWidth, fadeAlpha);
        DrawDirectionalArrow(g, style, cx, cy, arrowRadius, 180f, halfLength, halfWidth, fadeAlpha);
    }

    /// <summary>
    /// Rotates the sphere 90° about X, so its pole axis lies in the screen's vertical direction
    /// instead of pointing at the viewer.
    /// </summary>
    private static readonly Rhino.Geometry.Transform BaseTilt =
        Rhino.Geometry.Transform.Rotation(Math.PI / 2.0, Rhino.Geometry.Vector3d.XAxis, Rhino.Geometry.Point3d.Origin);

    /// <summary>
    /// Draws a 1 px circle just inside the ring edge with a vertical white gradient, about 80%
    /// opaque at the top fading to about 5% at the bottom, for a glossy rim.
    /// </summary>
    private void DrawGlossyInnerBorder(Graphics g, float cx, float cy, float radius, int fadeAlpha)
    {
        float adjustedRadius = radius - 1.0f;
        var rect = new RectangleF(cx - adjustedRadius, cy - adjustedRadius, adjustedRadius * 2f, adjustedRadius * 2f);

        using (var brush = new LinearGradientBrush(
            RectangleF.FromLTRB(rect.Left, rect.Top - 0.5f, rect.Right, rect.Bottom + 0.5f),
            Color.FromArgb(fadeAlpha * 204 / 255, Color.White),
            Color.FromArgb(fadeAlpha * 13 / 255, Color.White),
            LinearGradientMode.Vertical))
        using (var pen = new Pen(brush, 1f))
        {
            g.DrawEllipse(pen, rect);
        }
    }

    /// <summary>
    /// Builds a unit sphere from 12 meridians of 32 segments each (pole to pole) plus 11 parallels
    /// of 12 segments each, 516 line segments in all.
    /// </summary>
    private void InitWireSphere()
    {
        _sw = new List<Rhino.Geometry.Line>();
        const int meridians = 12;
        const int segments = 32;
        for (int m = 0; m < meridians; m++)
        {
            double lon = m * 2.0 * Math.PI / meridians;
            var pts = new List<Rhino.Geometry.Point3d>();
            for (int i = 0; i <= segments; i++)
            {
                double lat = i * Math.PI / segments - Math.PI / 2.0;
                pts.Add(new Rhino.Geometry.Point3d(
                    Math.Cos(lat) * Math.Cos(lon),
                    Math.Cos(lat) * Math.Sin(lon),
                    Math.Sin(lat)));
            }
            for (int i = 0; i < pts.Count - 1; i++)
                _sw.Add(new Rhino.Geometry.Line(pts[i], pts[i + 1]));
        }
        for (int p = 1; p <= meridians - 1; p++)
        {
            double lat = p * Math.PI / meridians - Math.PI / 2.0;
            double zPos = Math.Sin(lat);
            double radius = Math.Cos(lat);
            const int parallelSegments = 12;
            var pts = new List<Rhino.Geometry.Point3d>();
            for (int i = 0; i <= parallelSegments; i++)
            {
                double lon = i * 2.0 * Math.PI / parallelSegments;
                pts.Add(new Rhino.Geometry.Point3d(
                    radius * Math.Cos(lon),
                    radius * Math.Sin(lon),
                    zPos));
            }
            for (int i = 0; i < pts.Count - 1; i++)
                _sw.Add(new Rhino.Geometry.Line(pts[i], pts[i + 1]));
        }
    }

    /// <summary>
    /// Projects the wireframe orthographically onto the stick disc, treating Z as depth toward the
    /// viewer, and tilts it by up to 22° per axis in proportion to the stick offset.
    /// </summary>
    private void DrawWireframeBall(Graphics g, float ballCx, float ballCy, float r, float stickOffsetX, float stickOffsetY, float maxStickOffset, int fadeAlpha)
    {
        if (_sw == null) InitWireSphere();

        // Offsets are normalized by the travel and clamped to [-1, 1]; the Y offset arrives
        // already in screen direction, so it is used as given.
        float stickNorm = maxStickOffset > 0.0001f ? Math.Max(-1f, Math.Min(1f, stickOffsetX / maxStickOffset)) : 0f;
        float stickYNorm = maxStickOffset > 0.0001f ? Math.Max(-1f, Math.Min(1f, stickOffsetY / maxStickOffset)) : 0f;
        double pitchRad = stickYNorm * D2R(MaxStickTiltDeg);
        double yawRad = stickNorm * D2R(MaxStickTiltDeg);

        var stickPitch = Rhino.Geometry.Transform.Rotation(pitchRad, Rhino.Geometry.Vector3d.XAxis, Rhino.Geometry.Point3d.Origin);
        var stickYaw   = Rhino.Geometry.Transform.Rotation(yawRad,   Rhino.Geometry.Vector3d.YAxis, Rhino.Geometry.Point3d.Origin);
        // Rightmost is applied first: the base tilt, then the pitch about X, then the yaw about Y.
        var xFormEnd = stickYaw * stickPitch * BaseTilt;

        var proj = new List<(PointF p0, PointF p1, double z, bool backFace)>();
        foreach (var ln in _sw)
        {
            var eLn = new Rhino.Geometry.Line(ln.From, ln.To);
            eLn.Transform(xFormEnd);
            var mid = eLn.PointAt(0.5);
            bool backFace = eLn.From.Z < 0 && eLn.To.Z < 0 && mid.Z < 0;
            // Segments wholly behind -0.05 are culled; segments between 0 and -0.05 are kept but
            // flagged as back faces so the silhouette stays continuous.
            if (eLn.From.Z < -0.05f && eLn.To.Z < -0.05f && mid.Z < -0.05f) continue;
            var p0 = new PointF(ballCx + (float)(eLn.From.X * r), ballCy - (float)(eLn.From.Y * r));
            var p1 = new PointF(ballCx + (float)(eLn.To.X * r), ballCy - (float)(eLn.To.Y * r));
            proj.Add((p0, p1, (eLn.From.Z + eLn.To.Z) * 0.5, backFace));
        }

        // Ascending depth, so segments nearer the viewer are drawn last and end up on top.
        proj.Sort((a, b) => a.Item3.CompareTo(b.Item3));

        foreach (var (p0, p1, zMid, backFace) in proj)
        {
            double normZ = Math.Max(-1.0, Math.Min(1.0, zMid));
            // Depth maps to alpha: z -1 gives 40, z 0 gives 85 and z 1 gives 130, clamped to
            // 25..150; a back face at z 0 drops to 25, and the zoom fade then scales the result.
            int brightness = (int)(40 + (normZ + 1.0) / 2.0 * 90);
            brightness = Math.Max(25, Math.Min(150, brightness));
            if (backFace) brightness = (int)(brightness * 0.30);
            brightness = brightness * fadeAlpha / 255;
            using (var pen = new Pen(Color.FromArgb(brightness, 100, 100, 105), 1.0f))
                g.DrawLine(pen, p0, p1);
        }
    }

    /// <summary>
    /// Paint order matters: ring, gloss, cross and arrows first, then the base plate over the
    /// sphere area, then the shaded stick disc, its wireframe and its outline, all moved by the
    /// stick offset.
    /// </summary>
    private void DrawTrackball(Graphics g, GH_PaletteStyle style, float cx, float cy, float sphereRadius, float stickVisualRadius, float ringOuterRadius, int fadeAlpha, float stickOffsetX = 0f, float stickOffsetY = 0f)
    {
        var stickRect = new RectangleF(cx + stickOffsetX - stickVisualRadius, cy + stickOffsetY - stickVisualRadius, stickVisualRadius * 2f, stickVisualRadius * 2f);

        using (var ringPath = new GraphicsPath())
        {
            // Alternate fill turns the inner ellipse into a hole, so only the ring band is filled
            // and outlined.
            ringPath.FillMode = FillMode.Alternate;
            ringPath.AddEllipse(cx - ringOuterRadius, cy - ringOuterRadius, ringOuterRadius * 2f, ringOuterRadius * 2f);
            ringPath.AddEllipse(cx - sphereRadius, cy - sphereRadius, sphereRadius * 2f, sphereRadius * 2f);

            using (var ringBrush = new SolidBrush(Color.FromArgb(fadeAlpha, style.Fill)))
                g.FillPath(ringBrush, ringPath);

            using (var ringPen = new Pen(Color.FromArgb(fadeAlpha, style.Edge), 1.0f))
                g.DrawPath(ringPen, ringPath);
        }

        DrawGlossyInnerBorder(g, cx, cy, ringOuterRadius, fadeAlpha);
        DrawQuadrantCross(g, style, cx, cy, ringOuterRadius, fadeAlpha);
        DrawDirectionalArrows(g, style, cx, cy, sphereRadius, ringOuterRadius, fadeAlpha);
        DrawFixedBasePlate(g, style, cx, cy, sphereRadius, fadeAlpha);

        using (var gp = new GraphicsPath())
        {
            gp.AddEllipse(stickRect);
            using (var brush = new PathGradientBrush(gp))
            {
                brush.CenterColor = Color.FromArgb(fadeAlpha, 200, 200, 200);
                brush.SurroundColors = new[] { Color.FromArgb(fadeAlpha, 120, 120, 120) };
                brush.FocusScales = new PointF(0.5f, 0.5f);
                g.FillEllipse(brush, stickRect);
            }
        }

        float maxStickOffset = GetMaxStickOffset(sphereRadius, ringOuterRadius);
        DrawWireframeBall(g, cx + stickOffsetX, cy + stickOffsetY, stickVisualRadius, stickOffsetX, stickOffsetY, maxStickOffset, fadeAlpha);

        using (var pen = new Pen(Color.FromArgb(fadeAlpha * 180 / 255, Color.Black), 1.0f))
            g.DrawEllipse(pen, stickRect);
    }

    /// <summary>
    /// Share of the palette fill color mixed into each gray gradient stop.
    /// </summary>
    private const float PaletteTintAmount = 0.35f;

    /// <summary>
    /// Each gray list must have exactly as many entries as its positions list, and positions must
    /// run from 0 to 1, for ColorBlend to accept them.
    /// </summary>
    private static readonly int[] OuterPlateGrays = { 208, 184, 150, 117, 92 };
    private static readonly float[] OuterPlatePositions = { 0f, 0.25f, 0.50f, 0.75f, 1.00f };
    private static readonly int[] InnerPlateGrays = { 216, 181, 143, 106, 73, 48 };
    private static readonly float[] InnerPlatePositions = { 0f, 0.22f, 0.44f, 0.66f, 0.85f, 1 };

    /// <summary>
    /// Blends a gray toward the palette color: gray 208 with a palette red of 100 gives 208·0.65 +
    /// 100·0.35 = 170.2, rounded to 170.
    /// </summary>
    private static Color TintedAbsolute(int gray, Color paletteColor, float tintAmount, int fadeAlpha)
    {
        int r = (int)Math.Round(gray * (1 - tintAmount) + paletteColor.R * tintAmount);
        int gCh = (int)Math.Round(gray * (1 - tintAmount) + paletteColor.G * tintAmount);
        int b = (int)Math.Round(gray * (1 - tintAmount) + paletteColor.B * tintAmount);
        return Color.FromArgb(fadeAlpha, ClampByte(r), ClampByte(gCh), ClampByte(b));
    }

    private static Color[] BuildTintedStops(int[] grays, Color paletteColor, int fadeAlpha)
    {
        var stops = new Color[grays.Length];
        for (int i = 0; i < grays.Length; i++)
            stops[i] = TintedAbsolute(grays[i], paletteColor, PaletteTintAmount, fadeAlpha);
        return stops;
    }

    private static int ClampByte(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);

    /// <summary>
    /// PathGradientBrush puts blend position 0 at the boundary and 1 at the center point, so the
    /// reversed stops place the first, lightest gray at the hotspot and the last, darkest at the
    /// rim.
    /// </summary>
    private static void DrawVectorRadialDisc(Graphics g, float cx, float cy, float radius, float pctX, float pctY, Color[] colors, float[] positions)
    {
        var rect = new RectangleF(cx - radius, cy - radius, radius * 2f, radius * 2f);
        // The caller's array is cloned before reversing, so it is not modified in place.
        var gHotspotColors = (Color[])colors.Clone();
        Array.Reverse(gHotspotColors);
        using (var gp = new GraphicsPath())
        {
            gp.AddEllipse(rect);
            using (var pb = new PathGradientBrush(gp))
            {
                pb.CenterPoint = OffsetGradientCenter(cx, cy, radius * 2f, pctX, pctY);
                var blend = new ColorBlend(gHotspotColors.Length) { Colors = gHotspotColors, Positions = positions };
                pb.InterpolationColors = blend;
                g.FillPath(pb, gp);
            }
        }
    }

    /// <summary>
    /// Offsets the gradient center from the disc center by a fraction of the diameter: 0.5 leaves
    /// it centered, and 0.32/0.30 on a 52 px disc moves it 9.36 px left and 10.4 px up.
    /// </summary>
    private static PointF OffsetGradientCenter(float cx, float cy, float diameter, float pctX, float pctY)
    {
        return new PointF(cx + (pctX - 0.50f) * diameter, cy + (pctY - 0.50f) * diameter);
    }

    /// <summary>
    /// Draws an outer disc lit from the upper left, its outline, and then an inner disc of radius
    /// 73/130 of the outer (about 14.6 px for 26) lit from the lower right, which reads as a
    /// recessed socket.
    /// </summary>
    private static void DrawFixedBasePlate(Graphics g, GH_PaletteStyle style, float cx, float cy, float radius, int fadeAlpha)
    {
        DrawVectorRadialDisc(g, cx, cy, radius, 0.32f, 0.30f, BuildTintedStops(OuterPlateGrays, style.Fill, fadeAlpha), OuterPlatePositions);

        var rect = new RectangleF(cx - radius, cy - radius, radius * 2f, radius * 2f);
        using (var pen = new Pen(Color.FromArgb(fadeAlpha, style.Edge), 1.0f))
            g.DrawEllipse(pen, rect);

        float innerRadius = radius * (73f / 130f);
        DrawVectorRadialDisc(g, cx, cy, innerRadius, 0.65f, 0.62f, BuildTintedStops(InnerPlateGrays, style.Fill, fadeAlpha), InnerPlatePositions);
    }
}
}
