/*
 * Draws a resizable panel inside a Grasshopper component that overlays the red, green and blue
 * histograms of a HistogramViewer owner. Users can resize the panel by dragging its edges, or
 * click a bin to choose which channel colours the overlaps. Layout fixes the minimum size on its
 * first run and afterwards adds ExtraWidth and ExtraHeight to the preview size; the mouse handlers
 * change those fields and the pivot, then call Layout and refresh the canvas. A resize runs from
 * mouse down, which snapshots the start state, through mouse moves to mouse up, which releases
 * capture and marks the document modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.GUI;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace StreetDataInsight
{
    /// <summary>
    /// Component attributes whose inner box holds the histogram chart, and whose outer Bounds can
    /// grow but never shrink below the size measured on the first layout.
    /// </summary>
    public class ResizableHistogramAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Outer Bounds size from the first layout; resizing clamps to these as minimums, and
        /// ExtraWidth/ExtraHeight are measured against them.
        /// </summary>
        private float m_initialWidth;
        private float m_initialHeight;
        private bool m_initialized;
        /// <summary>
        /// Mouse position, pivot and bounds captured on mouse down; every move is computed from
        /// these, so rounding errors never pile up over a drag.
        /// </summary>
        private PointF m_dragAnchor;
        private PointF m_dragPivot;
        private RectangleF m_dragBounds;
        private bool m_isResizing;
        private ResizeMode m_resizeMode;
        private const int PREVIEW_WIDTH = 280;
        private const int PREVIEW_HEIGHT = 140;
        private const int BORDER_SIZE = 6;
        private const int MARGIN = 5;

        /// <summary>
        /// Growth beyond the minimum outer size, added to the preview size on each layout after the
        /// first.
        /// </summary>
        public float ExtraWidth;
        public float ExtraHeight;
        /// <summary>
        /// Only the first letter affects drawing: RGB and RBG, GRB and GBR, and BRG and BGR each
        /// render the same, with that channel tagged and winning its overlaps.
        /// </summary>
        public ChannelOrder m_channelOrder = ChannelOrder.RGB;

    public ResizableHistogramAttributes(GH_Component owner) : base(owner)
    {
    }

    protected override void Layout()
    {
        // Rounds the pivot to whole canvas units so the box and its edges land on whole pixels.
        Pivot = GH_Convert.ToPoint(Pivot);
        if (!m_initialized)
        {
            // First pass lays out at the bare preview size to measure the minimum outer size, then
            // recurses once into the else branch.
            PointF pivot = Pivot;
            m_innerBounds = new RectangleF(pivot.X, pivot.Y, PREVIEW_WIDTH, PREVIEW_HEIGHT);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
            m_initialWidth = Bounds.Width;
            m_initialHeight = Bounds.Height;
            m_initialized = true;
            Layout(); // the extra size read from a file applies from the first layout on
        }
        else
        {
            // ExtraWidth is a difference of outer widths, but adding it to the inner width works
            // because the parameter layout surrounds the inner box with the same margins at any
            // size.
            float width = PREVIEW_WIDTH + ExtraWidth;
            float height = PREVIEW_HEIGHT + ExtraHeight;
            PointF pivot = Pivot;
            m_innerBounds = new RectangleF(pivot.X, pivot.Y, width, height);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
       // Only the Objects channel gets the custom drawing; wires and other channels fall through
       // to the base renderer.
       if (channel != GH_CanvasChannel.Objects)
        {
            base.Render(canvas, graphics, channel);
            return;
        }
        
        // The base capsule is drawn first, so the fill below paints over its inner area with the
        // same implied fill colour, tracking the selected, locked and hidden states.
        base.Render(canvas, graphics, channel);
        
        Rectangle rec = GH_Convert.ToRectangle(m_innerBounds);
        
        using (SolidBrush brush = new SolidBrush(GH_CapsuleRenderEngine.GetImpliedStyle(GH_CapsuleRenderEngine.GetImpliedPalette(Owner), Selected, Owner.Locked, Owner.Hidden).Fill))
        {
            graphics.FillRectangle(brush, rec);
        }
        
        // Grid lines
        float gridCellW = rec.Width / 10f;
        // Nine lines each way split the box into a 10 by 10 grid; at the default 280 by 140 size
        // each cell is 28 by 14.
        float gridCellH = rec.Height / 10f;
        using (Pen penGrid = new Pen(Color.FromArgb(60, 0, 0, 0), 1.0f))
        {
            for (int i = 1; i < 10; i++)
            {
                float x = rec.Left + i * gridCellW;
                graphics.DrawLine(penGrid, x, rec.Top, x, rec.Bottom);
                
                float y = rec.Top + i * gridCellH;
                graphics.DrawLine(penGrid, rec.Left, y, rec.Right, y);
            }
        }
        
        // Draw histograms
        var histComponent = Owner as HistogramViewer;
        if (histComponent != null)
        {
            DrawHistograms(graphics, rec, histComponent);
        }
        
        // Border
        GH_GraphicsUtil.ShadowRectangle(graphics, rec, 10, 50);
        using (Pen penBorder = new Pen(Color.Black, 1.0f))
        {
            graphics.DrawRectangle(penBorder, rec);
        }
    }
    
    /// <summary>
    /// Draws the three channels as filled areas, then splits them into exclusive and overlapping
    /// regions so each pixel is painted once, with the colour set by m_channelOrder.
    /// </summary>
    private void DrawHistograms(Graphics g, Rectangle bounds, HistogramViewer comp)
    {
        System.Collections.Generic.List<double> redHist = comp.GetRedHistogram();
        System.Collections.Generic.List<double> greenHist = comp.GetGreenHistogram();
        System.Collections.Generic.List<double> blueHist = comp.GetBlueHistogram();

        // Only the red count is checked; its count also sets the bin spacing used for all three
        // channels.
        if (redHist.Count == 0)
            return;

        Rectangle chartArea = new Rectangle(bounds.X + MARGIN, bounds.Y + MARGIN, 
            bounds.Width - MARGIN * 2, bounds.Height - MARGIN * 2);

        // One shared maximum scales all channels, keeping heights comparable; e.g. with max 0.2
        // and a 130 px chart, a bin of 0.1 rises 65 px.
        double maxVal = Math.Max(Math.Max(redHist.Max(), greenHist.Max()), blueHist.Max());
        if (maxVal <= 0)
            return;

        // At the default size the chart area is 270 px wide, so 256 bins give about 1.05 px per
        // bin.
        float binWidth = (float)chartArea.Width / redHist.Count;

        // Build closed-area paths (filled from chart bottom up to each channel's curve)
        using (var pathR = BuildChannelPath(chartArea, redHist,   maxVal, binWidth))
        using (var pathG = BuildChannelPath(chartArea, greenHist, maxVal, binWidth))
        using (var pathB = BuildChannelPath(chartArea, blueHist,  maxVal, binWidth))
        {
            // Base channel colors (matching histogram theme)
            Color cR = Color.FromArgb(220, 255, 30,  30);
            // Alpha of 220 to 235 lets the grid show faintly through the filled areas.
            Color cG = Color.FromArgb(220, 30,  210, 30);
            Color cB = Color.FromArgb(220, 30,  30,  255);
            // Overlap colors
            Color cRG  = Color.FromArgb(230, 255, 255, 0);
            Color cRB  = Color.FromArgb(230, 255, 0,   255);
            Color cGB  = Color.FromArgb(230, 0,   220, 255);
            Color cAll = Color.FromArgb(235, 200, 200, 200);

            // Helper to fill a region onto graphics
            void Fill(Region region, Color color)
            {
                // The brush is disposed after each fill, so no brush outlives a single region.
                using (var b = new SolidBrush(color))
                    g.FillRegion(b, region);
            }

            // R only: in R but not in G, not in B
            using (var r = new Region(pathR)) { r.Exclude(pathG); r.Exclude(pathB); Fill(r, cR); }
            // G only
            using (var rg = new Region(pathG)) { rg.Exclude(pathR); rg.Exclude(pathB); Fill(rg, cG); }
            // B only
            using (var rb = new Region(pathB)) { rb.Exclude(pathR); rb.Exclude(pathG); Fill(rb, cB); }
            // R∩G only (yellow)
            using (var ryellow = new Region(pathR))
            {
                // In a pairwise overlap, the first channel of m_channelOrder wins if it is one of
                // the pair; otherwise the mixed colour is used. For RGB, red-green becomes red but
                // green-blue stays cyan.
                ryellow.Intersect(pathG);
                ryellow.Exclude(pathB);
                Color c = cRG;
                if (m_channelOrder == ChannelOrder.RGB || m_channelOrder == ChannelOrder.RBG)
                    c = cR;
                else if (m_channelOrder == ChannelOrder.GRB || m_channelOrder == ChannelOrder.GBR)
                    c = cG;
                Fill(ryellow, c);
            }
            // R∩B only (magenta/red)
            using (var rmagenta = new Region(pathR))
            {
                rmagenta.Intersect(pathB);
                rmagenta.Exclude(pathG);
                Color c = cRB;
                if (m_channelOrder == ChannelOrder.RGB || m_channelOrder == ChannelOrder.RBG)
                    c = cR;
                else if (m_channelOrder == ChannelOrder.BRG || m_channelOrder == ChannelOrder.BGR)
                    c = cB;
                Fill(rmagenta, c);
            }
            // G∩B only
            using (var rgcyan = new Region(pathG))
            {
                rgcyan.Intersect(pathB);
                rgcyan.Exclude(pathR);
                Color c = cGB;
                if (m_channelOrder == ChannelOrder.GRB || m_channelOrder == ChannelOrder.GBR)
                    c = cG;
                else if (m_channelOrder == ChannelOrder.BRG || m_channelOrder == ChannelOrder.BGR)
                    c = cB;
                Fill(rgcyan, c);
            }
            // R∩G∩B
            using (var rgwhite = new Region(pathR))
            {
                // The triple overlap always takes the first channel's colour, since every order
                // reaches one of the three branches.
                rgwhite.Intersect(pathG);
                rgwhite.Intersect(pathB);
                Color c = cAll;
                if (m_channelOrder == ChannelOrder.RGB || m_channelOrder == ChannelOrder.RBG)
                    c = cR;
                else if (m_channelOrder == ChannelOrder.GRB || m_channelOrder == ChannelOrder.GBR)
                    c = cG;
                else
                    c = cB; // BRG, BGR
                Fill(rgwhite, c);
            }
        }

        // Tags are drawn after the fills so they sit on top.
        DrawChannelTags(g, bounds, comp);
    }

    /// <summary>
    /// Builds a closed polygon from the bottom-left corner through each bin centre to the
    /// bottom-right corner, so filling it shades the area under the curve. An empty list returns an
    /// empty path.
    /// </summary>
    private System.Drawing.Drawing2D.GraphicsPath BuildChannelPath(Rectangle chartArea, System.Collections.Generic.List<double> hist, double maxVal, float binWidth)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        int n = hist.Count;
        if (n == 0) return path;

        var pts = new System.Collections.Generic.List<PointF>(n + 2);
        pts.Add(new PointF(chartArea.X, chartArea.Bottom));
        for (int i = 0; i < n; i++)
        {
            // Points sit at bin centres; bin 0 is at X plus half a bin width, matching
            // BinToScreen.
            float screenX = chartArea.X + i * binWidth + binWidth * 0.5f;
            float h = (float)(hist[i] / maxVal * chartArea.Height);
            float screenY = chartArea.Bottom - h;
            pts.Add(new PointF(screenX, screenY));
        }
        pts.Add(new PointF(chartArea.Right, chartArea.Bottom));
        path.AddPolygon(pts.ToArray());
        return path;
    }

    /// <summary>
    /// Labels the highest and lowest bins of the first channel in m_channelOrder; the default case
    /// covers BRG and BGR.
    /// </summary>
    private void DrawChannelTags(Graphics g, Rectangle bounds, HistogramViewer comp)
    {
        System.Collections.Generic.List<double> hist;
        switch (m_channelOrder)
        {
            case ChannelOrder.RGB:
            case ChannelOrder.RBG:
                hist = comp.GetRedHistogram();
                break;
            case ChannelOrder.GRB:
            case ChannelOrder.GBR:
                hist = comp.GetGreenHistogram();
                break;
            default:
                hist = comp.GetBlueHistogram();
                break;
        }

        if (hist.Count == 0) return;

        Rectangle chartArea = new Rectangle(bounds.X + MARGIN, bounds.Y + MARGIN,
            bounds.Width - MARGIN * 2, bounds.Height - MARGIN * 2);

        // Positions here are scaled by this channel's own maximum rather than the shared one, so
        // the maximum tag always sits at the top edge of the chart area.
        double maxVal = hist.Max();
        if (maxVal <= 0) return;

        float binWidth = (float)chartArea.Width / hist.Count;

        int maxIdx = 0, minIdx = 0;
        // Strict comparisons keep the first index on ties; if all bins are equal, both indices
        // stay 0 and only one tag is drawn.
        for (int i = 0; i < hist.Count; i++)
        {
            if (hist[i] > hist[maxIdx]) maxIdx = i;
            if (hist[i] < hist[minIdx]) minIdx = i;
        }

        var font = GH_FontServer.StandardAdjusted;

        PointF maxPt = BinToScreen(maxIdx, hist[maxIdx], chartArea, maxVal, binWidth);
        // Values are printed with four decimals, and the tag is kept inside chartArea.
        GH_GraphicsUtil.RenderBalloonTag(g, $"{hist[maxIdx]:F4}", font, Color.White, Color.Black, maxPt, chartArea);

        // Draw minimum label only when it's a different bar from the maximum
        if (minIdx != maxIdx)
        {
            PointF minPt = BinToScreen(minIdx, hist[minIdx], chartArea, maxVal, binWidth);
            GH_GraphicsUtil.RenderBalloonTag(g, $"{hist[minIdx]:F4}", font, Color.White, Color.Black, minPt, chartArea);
        }
    }
    
    /// <summary>
    /// Same mapping as the inner points of BuildChannelPath, so tags land on the drawn curve.
    /// </summary>
    private PointF BinToScreen(int binIndex, double value, Rectangle chartArea, double maxVal, float binWidth)
    {
        float screenX = chartArea.X + binIndex * binWidth + binWidth * 0.5f;
        float barHeight = (float)(value / maxVal * chartArea.Height);
        float screenY = chartArea.Bottom - barHeight;
        return new PointF(screenX, screenY);
    }
    
    /// <summary>
    /// Only the left button acts. Edge hits start a resize and take priority over channel picking.
    /// </summary>
    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (e.Button != System.Windows.Forms.MouseButtons.Left)
            return GH_ObjectResponse.Ignore;
        
        m_resizeMode = GetResizeMode(e.CanvasLocation);
        if (m_resizeMode != ResizeMode.None)
        {
            // The undo record is taken before any state changes, so undo restores the pre-drag
            // size.
            Owner.RecordUndoEvent("Resize Histogram");
            m_isResizing = true;
            m_dragAnchor = e.CanvasLocation;
            m_dragPivot = Pivot;
            m_dragBounds = Bounds;
            // Capture routes later moves and the release to this object even when the cursor
            // leaves it.
            return GH_ObjectResponse.Capture;
        }
        
        // Check if clicked inside histogram bounds for channel order change
        RectangleF innerBounds = m_innerBounds;
        if (innerBounds.Contains(e.CanvasLocation))
        {
            var newOrder = DetectChannelAtPosition(e.CanvasLocation, innerBounds);
            // Clicking the channel already in front falls through to the base handler, so normal
            // selection and dragging still work.
            if (newOrder != m_channelOrder)
            {
                Owner.RecordUndoEvent("Change Channel Order");
                m_channelOrder = newOrder;
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
        }
        
        return base.RespondToMouseDown(sender, e);
    }
    
    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Outside a drag, this only sets the hover cursor near an edge and otherwise defers to the
        // base handler.
        if (!m_isResizing)
        {
            // Update cursor on hover
            var mode = GetResizeMode(e.CanvasLocation);
            if (mode != ResizeMode.None)
            {
                sender.Cursor = GetResizeCursor(mode);
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseMove(sender, e);
        }
        
        PointF delta = new PointF(e.CanvasLocation.X - m_dragAnchor.X, e.CanvasLocation.Y - m_dragAnchor.Y);
        
        float width = m_dragBounds.Width;
        float height = m_dragBounds.Height;
        PointF pivot = m_dragPivot;
        
        if ((m_resizeMode & ResizeMode.Left) != 0)
        {
            float newWidth = m_dragBounds.Width - delta.X;
            // Dragging the left edge moves the pivot so the right edge stays put; below the
            // minimum, the pivot stops where the width equals it. With start width 300, minimum
            // 290 and delta 20, the width is 290 and the pivot moves 10.
            if (newWidth >= m_initialWidth)
            {
                pivot.X = m_dragPivot.X + delta.X;
                width = newWidth;
            }
            else
            {
                width = m_initialWidth;
                pivot.X = m_dragPivot.X + (m_dragBounds.Width - m_initialWidth);
            }
        }
        else if ((m_resizeMode & ResizeMode.Right) != 0)
        {
            // The right edge changes only the width; the pivot stays at its start value.
            width = Math.Max(m_dragBounds.Width + delta.X, m_initialWidth);
        }
        
        if ((m_resizeMode & ResizeMode.Top) != 0)
        {
            float newHeight = m_dragBounds.Height - delta.Y;
            if (newHeight >= m_initialHeight)
            {
                pivot.Y = m_dragPivot.Y + delta.Y;
                height = newHeight;
            }
            else
            {
                height = m_initialHeight;
                pivot.Y = m_dragPivot.Y + (m_dragBounds.Height - m_initialHeight);
            }
        }
        else if ((m_resizeMode & ResizeMode.Bottom) != 0)
        {
            height = Math.Max(m_dragBounds.Height + delta.Y, m_initialHeight);
        }
        
        // Layout rebuilds the bounds from these fields and the new pivot; Layout must run after
        // both are set.
        ExtraWidth = width - m_initialWidth;
        ExtraHeight = height - m_initialHeight;
        
        Pivot = pivot;
        Layout();
        sender.Refresh();
        
        return GH_ObjectResponse.Handled;
    }
    
    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (m_isResizing)
        {
            m_isResizing = false;
            m_resizeMode = ResizeMode.None;
            sender.Cursor = System.Windows.Forms.Cursors.Default;
            // The document is flagged modified only when a drag ends, not on every move; a null
            // document is skipped.
            Owner.OnPingDocument()?.Modified();
            return GH_ObjectResponse.Release;
        }
        return base.RespondToMouseUp(sender, e);
    }

    /// <summary>
    /// Returns the channel with the largest value at the clicked bin; ties favour red, then green.
    /// Only RGB, GRB or BRG come back. With no owner, no data or a click outside the bins, the
    /// current order is returned unchanged.
    /// </summary>
    private ChannelOrder DetectChannelAtPosition(PointF clickPos, RectangleF bounds)
    {
        var comp = Owner as HistogramViewer;
        if (comp == null) return m_channelOrder;
        
        var redHist = comp.GetRedHistogram();
        var greenHist = comp.GetGreenHistogram();
        var blueHist = comp.GetBlueHistogram();
        
        if (redHist.Count == 0) return m_channelOrder;

        // Integer truncation can differ by a pixel from the float box used in drawing.
        Rectangle chartArea = new Rectangle((int)(bounds.X + MARGIN), (int)(bounds.Y + MARGIN),
            (int)(bounds.Width - MARGIN * 2), (int)(bounds.Height - MARGIN * 2));
        
        // A click 135 px into a 270 px chart with 256 bins maps to bin 128.
        int binIndex = (int)((clickPos.X - chartArea.X) / chartArea.Width * redHist.Count);
        if (binIndex < 0 || binIndex >= redHist.Count) return m_channelOrder;

        double r = redHist[binIndex];
        double g = greenHist[binIndex];
        double b = blueHist[binIndex];

        if (r >= g && r >= b)
            return ChannelOrder.RGB;
        if (g >= r && g >= b)
            return ChannelOrder.GRB;
        return ChannelOrder.BRG;
    }

    /// <summary>
    /// Determine the resize mode based on pointer location relative to component bounds.
    /// </summary>
    private ResizeMode GetResizeMode(PointF pt)
    {
        ResizeMode mode = ResizeMode.None;
        // The edge bands reach BORDER_SIZE on both sides of each edge, so a point just inside the
        // box also counts as an edge hit.
        if (!RectangleF.Inflate(Bounds, BORDER_SIZE, BORDER_SIZE).Contains(pt))
            return mode;
        // Left is tested before right and top before bottom, so at most one horizontal and one
        // vertical flag are set; corners combine one of each.
        if (pt.X >= Bounds.Left - BORDER_SIZE && pt.X <= Bounds.Left + BORDER_SIZE)
            mode |= ResizeMode.Left;
        else if (pt.X >= Bounds.Right - BORDER_SIZE && pt.X <= Bounds.Right + BORDER_SIZE)
            mode |= ResizeMode.Right;

        if (pt.Y >= Bounds.Top - BORDER_SIZE && pt.Y <= Bounds.Top + BORDER_SIZE)
            mode |= ResizeMode.Top;
        else if (pt.Y >= Bounds.Bottom - BORDER_SIZE && pt.Y <= Bounds.Bottom + BORDER_SIZE)
            mode |= ResizeMode.Bottom;

        return mode;
    }

    private System.Windows.Forms.Cursor GetResizeCursor(ResizeMode mode)
    {
        // None falls to the default arrow, though callers only ask when the mode is not None.
        switch (mode)
        {
            case ResizeMode.Left:
            case ResizeMode.Right:
                return System.Windows.Forms.Cursors.SizeWE;
            case ResizeMode.Top:
            case ResizeMode.Bottom:
                return System.Windows.Forms.Cursors.SizeNS;
            case ResizeMode.Left | ResizeMode.Top:
            case ResizeMode.Right | ResizeMode.Bottom:
                return System.Windows.Forms.Cursors.SizeNWSE;
            case ResizeMode.Right | ResizeMode.Top:
            case ResizeMode.Left | ResizeMode.Bottom:
                return System.Windows.Forms.Cursors.SizeNESW;
            default:
                return System.Windows.Forms.Cursors.Default;
        }
    }
    }
}
