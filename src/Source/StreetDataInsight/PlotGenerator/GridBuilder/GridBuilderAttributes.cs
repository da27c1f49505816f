/*
 * Draws a custom Grasshopper component body with an icon above a 2×2 grid of dots, and lets the
 * user drag a path through the four dots to set the owner's LockPattern order. Layout rebuilds the
 * dot positions and syncs the active dots from LockPattern, and Render draws the capsule, icon,
 * dots and connecting lines. A left press on a dot starts a drag that collects dots into
 * currentPattern, and moves add unused dots unless the new segment would cross an earlier one.
 * Reaching four dots or releasing the button either commits the order to LockPattern,
 * lastValidPattern and a new solution, or rolls back to the last valid or default order.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;

namespace StreetDataInsight
{
    /// <summary>
    /// Replaces the standard component drawing and mouse handling; all pattern state lives on this
    /// instance and is rebuilt from the owner on every layout.
    /// </summary>
    public class GridBuilderAttributes : GH_ComponentAttributes
    {
        #region Global variables

        private const float ICON_SIZE = 24f;
        /// <summary>
        /// Used both as the inner box width and as the side of the square dot grid, so each dot
        /// cell is 21 units wide.
        /// </summary>
        private const float GRID_SIZE = 42f;
        private const float DOT_RADIUS = 6f;
        private const float HEAD_LENGTH = 10f;
        /// <summary>
        /// A dot is hit only when the cursor is strictly closer than 10 units to its centre; with
        /// neighbouring centres 21 apart, no two hit zones overlap.
        /// </summary>
        private const float MAGNET_DISTANCE = 10f;

        private static readonly Color LINE_COLOR = Color.FromArgb(66, 66, 66);
        private static readonly Color GREEN_COLOR = Color.FromArgb(76, 175, 80);

        /// <summary>
        /// True from a press on a dot until commit or release; rendering switches between
        /// currentPattern and LockPattern on this flag.
        /// </summary>
        private bool isDrawing;
        /// <summary>
        /// Cursor position during a drag, used for the rubber-band line and arrow; null whenever no
        /// drag is active.
        /// </summary>
        private PointF? currentMousePos;
        /// <summary>
        /// Four dots with ids 0 to 3 in row-major order, rebuilt on every Layout.
        /// </summary>
        private List<PatternPoint> patternPoints = new List<PatternPoint>();
        /// <summary>
        /// Dots in visiting order during a drag; outside a drag it mirrors the dots named in
        /// LockPattern.
        /// </summary>
        private List<PatternPoint> currentPattern = new List<PatternPoint>();
        /// <summary>
        /// Square around the dots; mouse events outside it are passed to the base handlers.
        /// </summary>
        private RectangleF patternArea;
        /// <summary>
        /// Copy of the last committed LockPattern, used by RestoreLastValidPattern to undo an
        /// incomplete drag.
        /// </summary>
        private List<int> lastValidPattern = new List<int>();

        /// <summary>
        /// Active marks a dot as already in currentPattern, which is what stops a drag from
        /// visiting a dot twice.
        /// </summary>
        private class PatternPoint
        {
            public PointF Position { get; set; }
            public int Id { get; set; }
            public bool Active { get; set; }
        }

        #endregion

        #region Constructor

        public GridBuilderAttributes(GridBuilder owner) : base(owner)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Below half zoom, or once the fade alpha reaches zero, both pattern drawing and pattern
        /// mouse handling are turned off.
        /// </summary>
        private bool IsSkeletonMode(GH_Canvas canvas)
        {
            return canvas.Viewport.Zoom < 0.5f || GH_Canvas.ZoomFadeLow == 0;
        }

        /// <summary>
        /// Runs the standard parameter layout around a fixed 42×100 inner box, then rebuilds the
        /// dots so they follow the component when it moves.
        /// </summary>
        protected override void Layout()
        {
            // Keeps the pivot on whole-number coordinates so the drawn box and dots stay on pixel
            // boundaries.
            Pivot = GH_Convert.ToPoint(Pivot);
            m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, GRID_SIZE, 100f);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
            InitializePatternPoints();
        }

        private void InitializePatternPoints()
        {
            patternPoints.Clear();
            // Worked example: 100 − 24 − 42 leaves 34 units, split into three gaps of about 11.33
            // for gap, icon, gap, grid, gap, so the grid top is Y + 46.67. Render repeats this
            // formula for the icon, so both places must change together.
            float availableHeight = m_innerBounds.Height - ICON_SIZE - GRID_SIZE;
            float spacing = availableHeight / 3;
            float gridTop = m_innerBounds.Y + spacing + ICON_SIZE + spacing;

            // Because the box width equals GRID_SIZE, this works out to gridLeft = X.
            float gridLeft = m_innerBounds.X + (m_innerBounds.Width / 2) - (GRID_SIZE/2);
            patternArea = new RectangleF(gridLeft, gridTop, GRID_SIZE, GRID_SIZE);

            // Dot centres sit 10.5 and 31.5 units from the grid corner; ids row * 2 + col give 0
            // top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
            float squareSize = GRID_SIZE/2;
            for (int row = 0; row < 2; row++)
            {
                for (int col = 0; col < 2; col++)
                {
                    float x = gridLeft + col * squareSize;
                    float y = gridTop + row * squareSize;
                    float centerX = x + squareSize / 2;
                    float centerY = y + squareSize / 2;

                    patternPoints.Add(new PatternPoint
                    {
                        Position = new PointF(centerX, centerY),
                        Id = row * 2 + col,
                        Active = false
                    });
                }
            }

            // Initialize current pattern from component
            var gridBuilder = Owner as GridBuilder;
            // With any other owner type the dots stay inactive and currentPattern keeps its
            // previous contents.
            if (gridBuilder != null)
            {
                // If empty, initialize with default pattern
                if (gridBuilder.LockPattern.Count == 0)
                {
                    // Writing back to the component makes the default the stored value, so Layout
                    // itself can change the component's data.
                    gridBuilder.LockPattern = new List<int> { 0, 1, 2, 3 };
                }

                // Initialize current pattern from the LockPattern (either default or previously set)
                currentPattern.Clear();
                // Copied even if LockPattern holds other than four ids; in that case
                // RestoreLastValidPattern falls back to the default order.
                lastValidPattern = new List<int>(gridBuilder.LockPattern);
                
                // Ids with no matching dot, such as values outside 0 to 3, are skipped, so
                // currentPattern can end up shorter than LockPattern.
                foreach (var id in gridBuilder.LockPattern)
                {
                    var point = patternPoints.FirstOrDefault(p => p.Id == id);
                    if (point != null)
                    {
                        point.Active = true;
                        currentPattern.Add(point);
                    }
                }
            }
        }

        /// <summary>
        /// Every channel other than Objects is drawn by the base; on Objects this method draws the
        /// capsule itself and then the icon, dots and lines.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects)
            {
                base.Render(canvas, graphics, channel);
                return;
            }

            base.RenderComponentCapsule(canvas, graphics, true, false, true, true, true, true);

            if (IsSkeletonMode(canvas))
            {
                return; // Don't draw pattern points and icon when in skeleton mode
            }

            // The canvas fade value, 0 to 255, serves as alpha for the icon, dots and lines so
            // they fade out together as the zoom drops.
            int alpha = GH_Canvas.ZoomFadeLow;
            float availableHeight = m_innerBounds.Height - ICON_SIZE - GRID_SIZE;
            float spacing = availableHeight / 3;
            float iconY = m_innerBounds.Y + spacing;
            
            if (Owner.Icon_24x24 != null)
            {
                using (var attributes = new ImageAttributes())
                {
                    var colorMatrix = new ColorMatrix();
                    // Scales only the alpha channel; for example alpha 128 draws the icon at about
                    // half opacity.
                    colorMatrix.Matrix33 = alpha / 255f;
                    attributes.SetColorMatrix(colorMatrix);

                    // Centres the icon: X + (42 − 24) / 2 = X + 9, with its top at the same first
                    // gap used for the grid layout.
                    Rectangle destRect = new Rectangle(
                        (int)(m_innerBounds.X + (m_innerBounds.Width - ICON_SIZE) / 2),
                        (int)iconY,
                        (int)ICON_SIZE,
                        (int)ICON_SIZE);

                    graphics.DrawImage(Owner.Icon_24x24,
                        destRect,
                        0, 0, Owner.Icon_24x24.Width, Owner.Icon_24x24.Height,
                        GraphicsUnit.Pixel,
                        attributes);
                }
            }

            // Anti-aliasing is turned on only for the dots and lines and reset afterwards, because
            // the Graphics object is shared with later drawing. Dots are drawn first so the lines
            // lie on top of them.
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            DrawPatternPoints(graphics, alpha);
            DrawPatternLines(graphics, alpha);
            graphics.SmoothingMode = SmoothingMode.Default;
        }

        /// <summary>
        /// Draws the committed LockPattern path, or the live currentPattern during a drag, and ends
        /// the final segment at the arrow head rather than at the dot centre.
        /// </summary>
        private void DrawPatternLines(Graphics graphics, int alpha = 255)
        {
            var gridBuilder = Owner as GridBuilder;
            if (gridBuilder == null) return;

            var pointsToConnect = new List<PatternPoint>();
            foreach (var id in gridBuilder.LockPattern)
            {
                var point = patternPoints.FirstOrDefault(p => p.Id == id);
                if (point != null)
                {
                    pointsToConnect.Add(point);
                }
            }

            // Assigns the field list itself rather than a copy; it is only read here.
            if (isDrawing && currentPattern.Count > 0)
            {
                pointsToConnect = currentPattern;
            }

            // With one point there are no segments, but the drag branch below still draws the
            // rubber band from that point to the cursor.
            if (pointsToConnect.Count < 1) return;

            using (var pen = new Pen(Color.FromArgb(alpha, LINE_COLOR), 2.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;

                for (int i = 0; i < pointsToConnect.Count - 1; i++)
                {
                    // The last segment stops at the arrow head's centroid so the round line cap
                    // doesn't stick out past the tip. The wings lie 10 × cos 30° ≈ 8.66 back along
                    // the axis, so the centroid is (0 + 8.66 + 8.66) / 3 ≈ 5.77 units short of the
                    // dot.
                    if (i == pointsToConnect.Count - 2 && !isDrawing)
                    {
                        PointF p1 = pointsToConnect[i].Position;
                        PointF p2 = pointsToConnect[i + 1].Position;

                        double angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                        PointF tip = p2;
                        PointF wing1 = new PointF(
                            p2.X - HEAD_LENGTH * (float)Math.Cos(angle - Math.PI / 6),
                            p2.Y - HEAD_LENGTH * (float)Math.Sin(angle - Math.PI / 6));
                        PointF wing2 = new PointF(
                            p2.X - HEAD_LENGTH * (float)Math.Cos(angle + Math.PI / 6),
                            p2.Y - HEAD_LENGTH * (float)Math.Sin(angle + Math.PI / 6));
                        PointF baseCenter = new PointF(
                            (tip.X + wing1.X + wing2.X) / 3,
                            (tip.Y + wing1.Y + wing2.Y) / 3);

                        graphics.DrawLine(pen, p1, baseCenter);
                    }
                    else
                    {
                        graphics.DrawLine(pen, pointsToConnect[i].Position, pointsToConnect[i + 1].Position);
                    }
                }

                // Only show arrow if we have 4 points selected and not currently drawing
                if (pointsToConnect.Count == 4 && !isDrawing)
                {
                    DrawArrow(graphics, pointsToConnect[2].Position, pointsToConnect[3].Position, alpha);
                }
                else if (isDrawing && currentMousePos.HasValue && pointsToConnect.Count > 0)
                {
                    PointF lastPoint = pointsToConnect[pointsToConnect.Count - 1].Position;
                    PointF currentPos = currentMousePos.Value;

                    // Same shortening as the committed last segment, but toward the cursor, so the
                    // rubber band ends under the filled head.
                    double angle = Math.Atan2(currentPos.Y - lastPoint.Y, currentPos.X - lastPoint.X);
                    PointF tip = currentPos;
                    PointF wing1 = new PointF(
                        currentPos.X - HEAD_LENGTH * (float)Math.Cos(angle - Math.PI / 6),
                        currentPos.Y - HEAD_LENGTH * (float)Math.Sin(angle - Math.PI / 6));
                    PointF wing2 = new PointF(
                        currentPos.X - HEAD_LENGTH * (float)Math.Cos(angle + Math.PI / 6),
                        currentPos.Y - HEAD_LENGTH * (float)Math.Sin(angle + Math.PI / 6));
                    PointF baseCenter = new PointF(
                        (tip.X + wing1.X + wing2.X) / 3,
                        (tip.Y + wing1.Y + wing2.Y) / 3);

                    graphics.DrawLine(pen, lastPoint, baseCenter);
                    DrawArrow(graphics, lastPoint, currentPos, alpha);
                }
                else if (pointsToConnect.Count >= 2 && !isDrawing) // Only show the last arrow when not drawing
                {
                    DrawArrow(graphics, 
                        pointsToConnect[pointsToConnect.Count - 2].Position,
                        pointsToConnect[pointsToConnect.Count - 1].Position,
                        alpha);
                }
            }
        }

        /// <summary>
        /// Fills a triangle with its tip at `to` and two wings HEAD_LENGTH back at ±30° (π/6) from
        /// the from→to direction. For example, pointing right to (100, 50) gives wings at about
        /// (91.34, 55) and (91.34, 45).
        /// </summary>
        private void DrawArrow(Graphics graphics, PointF from, PointF to, int alpha = 255)
        {
            double angle = Math.Atan2(to.Y - from.Y, to.X - from.X);

            PointF[] arrowHead = new PointF[3];
            arrowHead[0] = to;
            arrowHead[1] = new PointF(
                to.X - HEAD_LENGTH * (float)Math.Cos(angle - Math.PI / 6),
                to.Y - HEAD_LENGTH * (float)Math.Sin(angle - Math.PI / 6));
            arrowHead[2] = new PointF(
                to.X - HEAD_LENGTH * (float)Math.Cos(angle + Math.PI / 6),
                to.Y - HEAD_LENGTH * (float)Math.Sin(angle + Math.PI / 6));

            using (var brush = new SolidBrush(Color.FromArgb(alpha, LINE_COLOR)))
                graphics.FillPolygon(brush, arrowHead);
        }

        /// <summary>
        /// Every dot gets a white fill and a black outline, and active dots get a green inner dot
        /// of radius 3.5.
        /// </summary>
        private void DrawPatternPoints(Graphics graphics, int alpha = 255)
        {
            var gridBuilder = Owner as GridBuilder;
            
            using (var fillBrush = new SolidBrush(Color.FromArgb(alpha, Color.White)))
            using (var activeBrush = new SolidBrush(Color.FromArgb(alpha, GREEN_COLOR)))
            using (var strokePen = new Pen(Color.FromArgb(alpha, Color.Black), 1.5f))
            {
                foreach (var point in patternPoints)
                {
                    RectangleF circle = new RectangleF(
                        point.Position.X - DOT_RADIUS,
                        point.Position.Y - DOT_RADIUS,
                        DOT_RADIUS * 2,
                        DOT_RADIUS * 2);

                    graphics.FillEllipse(fillBrush, circle);
                    graphics.DrawEllipse(strokePen, circle);

                    bool isActive = false;
                    // Activeness comes from currentPattern during a drag and from LockPattern
                    // otherwise, the same sources DrawPatternLines uses; PatternPoint.Active is
                    // not read here.
                    if (isDrawing)
                    {
                        isActive = currentPattern.Any(p => p.Id == point.Id);
                    }
                    else if (gridBuilder != null)
                    {
                        isActive = gridBuilder.LockPattern.Contains(point.Id);
                    }

                    if (isActive)
                    {
                        float innerDotRadius = DOT_RADIUS - 2.5f;
                        RectangleF innerDot = new RectangleF(
                            point.Position.X - innerDotRadius,
                            point.Position.Y - innerDotRadius,
                            innerDotRadius * 2,
                            innerDotRadius * 2);
                        graphics.FillEllipse(activeBrush, innerDot);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first dot strictly within MAGNET_DISTANCE of a canvas position, or null in
        /// the gaps between dots.
        /// </summary>
        private PatternPoint GetPointAtPosition(PointF pos)
        {
            foreach (var point in patternPoints)
            {
                float dx = pos.X - point.Position.X;
                float dy = pos.Y - point.Position.Y;
                float distance = (float)Math.Sqrt(dx * dx + dy * dy);

                if (distance < MAGNET_DISTANCE) return point;
            }
            return null;
        }

        /// <summary>
        /// Reports a crossing only when each segment's endpoints lie strictly on opposite sides of
        /// the other segment's line. Any zero cross product, from a shared endpoint, a touch or
        /// collinear segments, counts as no crossing. For example, the two grid diagonals, taken
        /// relative to the grid, give d1 = −441 and d2 = 441.
        /// </summary>
        private bool DoLinesIntersect(PointF p1, PointF p2, PointF p3, PointF p4)
        {
            float CrossProduct(PointF pt1, PointF pt2, PointF pt3)
            {
                return (pt2.X - pt1.X) * (pt3.Y - pt1.Y) -
                       (pt2.Y - pt1.Y) * (pt3.X - pt1.X);
            }

            float d1 = CrossProduct(p3, p4, p1);
            float d2 = CrossProduct(p3, p4, p2);
            float d3 = CrossProduct(p1, p2, p3);
            float d4 = CrossProduct(p1, p2, p4);

            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                   ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        /// <summary>
        /// Tests the proposed segment from the last dot to newPoint against every existing segment;
        /// with fewer than two dots there is no segment yet. The newest segment shares lastPoint,
        /// so it is never flagged. In a 2×2 grid only the diagonals can cross: after 0→3→1, moving
        /// to 2 is refused because 1→2 crosses 0→3.
        /// </summary>
        private bool WouldCreateIntersection(PatternPoint newPoint)
        {
            if (currentPattern.Count < 2) return false;

            PointF lastPoint = currentPattern[currentPattern.Count - 1].Position;
            PointF newPos = newPoint.Position;

            for (int i = 0; i < currentPattern.Count - 1; i++)
            {
                if (DoLinesIntersect(lastPoint, newPos,
                    currentPattern[i].Position, currentPattern[i + 1].Position))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Mouse event handlers

        /// <summary>
        /// A left press on a dot starts a new drag from scratch. A press inside the area but off
        /// every dot is consumed so the component is not dragged, and presses outside the area go
        /// to the base.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return base.RespondToMouseDown(sender, e);
                
            // Skip pattern interaction when in skeleton mode
            if (IsSkeletonMode(sender))
                return base.RespondToMouseDown(sender, e);

            if (patternArea.Contains(e.CanvasLocation))
            {
                var point = GetPointAtPosition(e.CanvasLocation);
                if (point != null)
                {
                    var owner = Owner as GridBuilder;
                    if (owner != null)
                    {
                        // Recorded at press time, before the drag changes LockPattern on commit or
                        // rollback.
                        owner.RecordUndoEvent("Set Grid Pattern");
                    }

                    foreach (var p in patternPoints) p.Active = false;
                    currentPattern.Clear();

                    isDrawing = true;
                    point.Active = true;
                    currentPattern.Add(point);
                    currentMousePos = e.CanvasLocation;
                    sender.Refresh();
                    // Capture keeps routing move and up events here even after the cursor leaves
                    // the component.
                    return GH_ObjectResponse.Capture;
                }
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }

        /// <summary>
        /// During a drag each move updates the cursor and tries to add the hovered dot; active dots
        /// are ignored, so no dot repeats.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (isDrawing)
            {
                if (currentPattern.Count >= 4)
                    return GH_ObjectResponse.Handled;

                currentMousePos = e.CanvasLocation;
                var point = GetPointAtPosition(e.CanvasLocation);

                if (point != null && !point.Active)
                {
                    // Only check for intersections with existing lines
                    if (WouldCreateIntersection(point))
                    {
                        // The refused dot is not added and the drag continues, so the user can
                        // move on to another dot.
                        sender.Cursor = Cursors.No;
                        sender.Refresh();
                        return GH_ObjectResponse.Handled;
                    }

                    point.Active = true;
                    currentPattern.Add(point);

                    // The fourth dot commits at once without waiting for the button release.
                    // Because isDrawing is cleared, the later mouse-up goes to the base handler.
                    // This commit block matches the one in RespondToMouseUp, so keep the two in
                    // step.
                    if (currentPattern.Count >= 4)
                    {
                        isDrawing = false;
                        currentMousePos = null;

                        var gridBuilder = Owner as GridBuilder;
                        if (gridBuilder != null)
                        {
                            gridBuilder.LockPattern = currentPattern.Select(p => p.Id).ToList();
                            lastValidPattern = new List<int>(gridBuilder.LockPattern);
                            // Expires the owner and asks the document for a new solution so
                            // outputs are recomputed with the new order.
                            gridBuilder.ExpireSolution(true);
                            gridBuilder.OnPingDocument()?.NewSolution(false);
                        }
                        sender.Refresh();
                        return GH_ObjectResponse.Release;
                    }
                }
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
            else
            {
                // When idle, shows a hand cursor over the dot area and keeps the move from
                // reaching the base.
                if (patternArea.Contains(e.CanvasLocation))
                {
                    sender.Cursor = Cursors.Hand;
                    return GH_ObjectResponse.Handled;
                }
                return base.RespondToMouseMove(sender, e);
            }
        }

        /// <summary>
        /// Acts only while a drag is active. Anything other than exactly four dots rolls back, so
        /// releasing after 0→1→3 restores the previous order.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!isDrawing)
                return base.RespondToMouseUp(sender, e);

            isDrawing = false;
            currentMousePos = null;

            if (currentPattern.Count != 4)
            {
                RestoreLastValidPattern();
                sender.Refresh();
                return GH_ObjectResponse.Release;
            }

            var gridBuilder = Owner as GridBuilder;
            if (gridBuilder != null)
            {
                gridBuilder.LockPattern = currentPattern.Select(p => p.Id).ToList();
                lastValidPattern = new List<int>(gridBuilder.LockPattern);
                gridBuilder.ExpireSolution(true);
                gridBuilder.OnPingDocument()?.NewSolution(false);
            }

            sender.Refresh();
            return GH_ObjectResponse.Release;
        }

        /// <summary>
        /// Clears all dots and the path, then reloads them from lastValidPattern if it holds
        /// exactly four ids. Otherwise it uses 0, 1, 2, 3 and stores that as lastValidPattern too.
        /// No new solution is requested here.
        /// </summary>
        private void RestoreLastValidPattern()
        {
            foreach (var point in patternPoints) point.Active = false;
            currentPattern.Clear();

            var gridBuilder = Owner as GridBuilder;
            if (gridBuilder != null && lastValidPattern != null && lastValidPattern.Count == 4)
            {
                // Assigns a separate copy so later changes to lastValidPattern don't alter the
                // component's list.
                gridBuilder.LockPattern = new List<int>(lastValidPattern);
                foreach (var id in lastValidPattern)
                {
                    var point = patternPoints.FirstOrDefault(p => p.Id == id);
                    if (point != null)
                    {
                        point.Active = true;
                        currentPattern.Add(point);
                    }
                }
            }
            else if (gridBuilder != null)
            {
                var defaultPattern = new List<int> { 0, 1, 2, 3 };
                gridBuilder.LockPattern = new List<int>(defaultPattern);
                lastValidPattern = new List<int>(defaultPattern);
                foreach (var id in defaultPattern)
                {
                    var point = patternPoints.FirstOrDefault(p => p.Id == id);
                    if (point != null)
                    {
                        point.Active = true;
                        currentPattern.Add(point);
                    }
                }
            }
        }

        #endregion
    }
}
