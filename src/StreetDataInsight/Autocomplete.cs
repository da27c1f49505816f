/*
 * Provides a Grasshopper component that matches text against an input list of strings in one of
 * two modes, held in _isSingleMatch. In single-match mode the nested attributes class draws a
 * header box. Clicking the header overlays a TextBox whose edits call SetSearchText, and that call
 * refilters AllItems into FilteredItems through FuzzyMatcher. A scrollable dropdown then lets the
 * user pick an item through SelectItem. SolveInstance outputs the picked string and its Values
 * index, falling back to the last resolved pair when Values is empty. In multi-match mode a Query
 * input is added and each query yields the first entry FuzzyMatcher.Filter returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Documentation;
using GH_IO.Serialization;
using Rhino;

namespace StreetDataInsight
{
    /// <summary>
    /// Holds the state shared with AutocompleteAttributes. The attributes read AllItems,
    /// FilteredItems, SearchText, SelectedDropdownText and IsSelectionResolved to draw, and change
    /// them only through SetSearchText and SelectItem. SolveInstance refreshes AllItems from the
    /// Values input on each solution.
    /// </summary>
    public class Autocomplete : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Current filter text typed in the floating box. It is saved with the document and cleared
        /// when switching to multi-match.
        /// </summary>
        public string SearchText { get; private set; } = "";
        /// <summary>
        /// Text of the chosen item; empty means nothing is chosen, and SolveInstance then outputs
        /// nulls. When non-empty it is drawn in the header instead of SearchText.
        /// </summary>
        public string SelectedDropdownText { get; private set; } = "";
        /// <summary>
        /// Replaced on every solution from the Values input, so it always mirrors the latest list.
        /// </summary>
        public List<string> AllItems { get; private set; }
        /// <summary>
        /// Rebuilt from AllItems whenever the search text or the list changes; indices used by the
        /// dropdown and SelectItem point into this list, not AllItems.
        /// </summary>
        public List<string> FilteredItems { get; private set; }

        // Single-Match mode: keep a value flowing out even if there's a brief lag between params.
        private string _lastGoodKey = "";
        /// <summary>
        /// Paired with _lastGoodKey; -1 with an empty key means no pair has been resolved yet.
        /// </summary>
        private int _lastGoodIndex = -1;
        /// <summary>
        /// False while a selection exists that could not be found in the current Values list, or
        /// Values is empty; the header then shows the selection in italics.
        /// </summary>
        public bool IsSelectionResolved { get; private set; } = true;

        /// <summary>
        /// True draws the custom header and dropdown with only the Values input; false uses the
        /// standard component look plus a Query input. Persisted under IsSingleMatch.
        /// </summary>
        private bool _isSingleMatch = true;

        public Autocomplete()
            : base("Utilities | Autocomplete", "Autocomplete",
                "Finds the closest matching item in a list from a given search text.",
                "StreetDataInsight", "10 | Utilities")
        {
            // Creating the lists here means they are non-null before attributes are built or a
            // solution runs.
            InitItems();
        }

        // ------------------------------------------------------------
        //  Init / Persistence
        // ------------------------------------------------------------

        private void InitItems()
        {
            // Resets the lists and the selection state; SearchText is not reset here, so callers
            // that need it cleared do that themselves.
            AllItems       = new List<string>();
            FilteredItems  = new List<string>();
            SelectedDropdownText = "";
            _lastGoodKey   = "";
            _lastGoodIndex = -1;
            IsSelectionResolved = true;
        }

        /// <summary>
        /// Stores the mode, search text, selection and last good pair under the keys that Read
        /// looks up; null strings are written as empty.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetBoolean("IsSingleMatch", _isSingleMatch);
            writer.SetString("SearchText",  SearchText ?? "");
            writer.SetString("SelectedItem", SelectedDropdownText ?? "");
            writer.SetString("LastGoodKey",  _lastGoodKey ?? "");
            writer.SetInt32 ("LastGoodIndex", _lastGoodIndex);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            // Values are first collected into locals, so a failed read leaves defaults rather than
            // half-applied fields.
            if (!base.Read(reader)) return false;
            string savedSelected   = "";
            string savedSearch     = "";
            string savedLastKey    = "";
            int    savedLastIndex  = -1;
            // Each key is read only if present, so files saved without some keys load with
            // defaults; TryGetBoolean leaves the current mode when IsSingleMatch is missing, and
            // any read error is swallowed.
            try
            {
                reader.TryGetBoolean("IsSingleMatch", ref _isSingleMatch);
                if (reader.ItemExists("SearchText"))    savedSearch    = reader.GetString("SearchText");
                if (reader.ItemExists("SelectedItem"))  savedSelected  = reader.GetString("SelectedItem");
                if (reader.ItemExists("LastGoodKey"))   savedLastKey   = reader.GetString("LastGoodKey");
                if (reader.ItemExists("LastGoodIndex")) savedLastIndex = reader.GetInt32 ("LastGoodIndex");
            }
            catch { }

            // InitItems must run before the saved values are restored because it clears the
            // selection fields; in the other order it would wipe them.
            InitItems();
            SearchText           = savedSearch;
            SelectedDropdownText = savedSelected;
            _lastGoodKey         = savedLastKey;
            _lastGoodIndex       = savedLastIndex;
            // A restored selection starts unresolved, shown in italics, until the next
            // SolveInstance finds it in the Values list; with no saved selection it counts as
            // resolved.
            IsSelectionResolved  = string.IsNullOrEmpty(savedSelected);

            // The attributes are rebuilt to match the loaded mode, keeping the old pivot so the
            // component stays where it was on the canvas, and ExpireLayout makes the new size get
            // computed.
            var currentPivot = Attributes.Pivot;
            if (_isSingleMatch)
                m_attributes = new AutocompleteAttributes(this);
            else
                CreateAttributes();
            Attributes.Pivot = currentPivot;
            Attributes.ExpireLayout();
            return true;
        }

        /// <summary>
        /// Adds two mode items that act as a pair; each click handler toggles only when the other
        /// mode is active, so clicking the already checked item does nothing.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            menu.Items.Add(new ToolStripSeparator());

            var item1 = new ToolStripMenuItem("Single Match")
            {
                Checked = _isSingleMatch,
                ToolTipText = "Type to search and return the closest match from the list."
            };
            item1.Click += (s, e) => { if (!_isSingleMatch) ToggleMatchMode(); };

            var item2 = new ToolStripMenuItem("Multi Match")
            {
                Checked = !_isSingleMatch,
                ToolTipText = "Connect a Query list to match multiple strings at once."
            };
            item2.Click += (s, e) => { if (_isSingleMatch) ToggleMatchMode(); };

            menu.Items.Add(item1);
            menu.Items.Add(item2);
        }

        /// <summary>
        /// Switches mode. The Query parameter is added or removed inside the callback passed to
        /// ScheduleSolution with a 5 ms delay, while the attribute swap and solution expiry at the
        /// end happen right away.
        /// </summary>
        private void ToggleMatchMode()
        {
            // Undo is recorded before the flag flips, so the event name describes the switch being
            // made.
            RecordUndoEvent(_isSingleMatch ? "Switch to Multi Match" : "Switch to Single Match");
            _isSingleMatch = !_isSingleMatch;
            // Entering multi-match clears the single-match selection and last good pair, so a
            // later return to single mode starts with nothing selected.
            if (!_isSingleMatch)
            {
                SearchText = "";
                SelectedDropdownText = "";
                _lastGoodKey = "";
                _lastGoodIndex = -1;
                IsSelectionResolved = true;

                OnPingDocument()?.ScheduleSolution(5, d =>
                {
                    RecordUndoEvent("Add Query Input");
                    // Optional list input; SolveInstance reads it as input index 1, directly after
                    // Values.
                    var qp = new Param_String { Name = "Query", NickName = "Query", Description = "Search queries to match against the list." };
                    qp.Access = GH_ParamAccess.list;
                    qp.Optional = true;
                    Params.RegisterInputParam(qp);
                    Params.OnParametersChanged();
                    ExpireSolution(true);
                });
            }
            else
            {
                OnPingDocument()?.ScheduleSolution(5, d =>
                {
                    RecordUndoEvent("Remove Query Input");
                    // Looked up by name; if no such input exists nothing is unregistered, but the
                    // solution is still expired.
                    var query = Params.Input.FirstOrDefault(p => p.Name == "Query");
                    if (query != null)
                    {
                        while (query.Sources.Count > 0) query.RemoveSource(query.Sources[0]);
                        Params.UnregisterInputParameter(query);
                        Params.OnParametersChanged();
                    }
                    ExpireSolution(true);
                });
            }

            var currentPivot = Attributes.Pivot;
            // Going back to single mode also empties the item lists through InitItems; the next
            // solution refills them from Values.
            if (_isSingleMatch) { InitItems(); m_attributes = new AutocompleteAttributes(this); }
            else { CreateAttributes(); }

            Attributes.Pivot = currentPivot;
            Attributes.ExpireLayout();
            ExpireSolution(true);
        }

        /// <summary>
        /// Called by Grasshopper to build the canvas attributes. The lists are made non-null first,
        /// then the custom attributes are used in single-match mode and the standard ones
        /// otherwise.
        /// </summary>
        public override void CreateAttributes()
        {
            if (AllItems == null) AllItems = new List<string>();
            if (FilteredItems == null) FilteredItems = new List<string>();
            if (_isSingleMatch)
                m_attributes = new AutocompleteAttributes(this);
            else
                base.CreateAttributes();
        }

        // ------------------------------------------------------------
        //  Attributes
        // ------------------------------------------------------------

        public class AutocompleteAttributes : GH_ComponentAttributes
        {
            /// <summary>
            /// Layout constants in canvas units. W is the width of the header and the list, ROW_H
            /// is the height of the header and of each row, and MAX_ROWS is how many rows show
            /// before the list scrolls.
            /// </summary>
            private const float W       = 220f;
            private const float ROW_H   = 18f;
            private const float MARGIN  = 2f;
            private const int   MAX_ROWS = 8;
            private const int   SCROLL_W = 8;
            private const int   PAD_X    = 4;
            private const int   GRIP_R   = 3;

            private static readonly Color C_LIST_BG  = Color.FromArgb(250, 250, 250);
            private static readonly Color C_ROW_NORM = Color.FromArgb(245, 245, 245);
            private static readonly Color C_ROW_SEL  = Color.Gainsboro;
            private static readonly Color C_ROW_HOV  = Color.FromArgb(200, 220, 240);
            private static readonly Color C_TEXT_NORM = Color.DimGray;
            private static readonly Color C_TEXT_ACT  = Color.Black;
            private static readonly Color C_BORDER    = Color.Black;
            /// <summary>
            /// Separator and track colors are mostly transparent black, so they darken whatever is
            /// beneath them.
            /// </summary>
            private static readonly Color C_SEP       = Color.FromArgb(30, Color.Black);
            private static readonly Color C_SCROLL_TRK = Color.FromArgb(20, Color.Black);
            private static readonly Color C_SCROLL_GRP = Color.FromArgb(255, Color.DarkGray);
            private static readonly Color C_SCROLL_HOV = Color.FromArgb(255, Color.DarkGray);

            /// <summary>
            /// Canvas-space rectangles recomputed in Layout; the list, track and grip rectangles
            /// are empty while the list is folded or has no items.
            /// </summary>
            private RectangleF _headerBound;
            private RectangleF _listBound;
            private RectangleF _scrollTrack;
            private RectangleF _scrollGrip;
            /// <summary>
            /// True while the dropdown list is open; every list hit test returns false when it is
            /// not.
            /// </summary>
            private bool  _unfolded;
            /// <summary>
            /// Index into FilteredItems under the mouse or moved by the arrow keys; -1 means no row
            /// is highlighted.
            /// </summary>
            private int   _hoveredIndex = -1;
            private bool  _mouseOver;
            /// <summary>
            /// Scroll position from 0 (first rows) to 1 (last MAX_ROWS rows shown); the first
            /// visible row is this ratio times (count - MAX_ROWS).
            /// </summary>
            private double _scrollRatio;
            private bool  _draggingScroll;
            /// <summary>
            /// Drag origin and the ratio at drag start let each mouse move compute the ratio from
            /// the total displacement instead of adding up small steps.
            /// </summary>
            private float _scrollDragOriginY;
            private double _scrollRatioAtDragStart;
            private bool  _hoverGrip;

            /// <summary>
            /// TextBox overlaid on the header while editing; null when not shown. _activeCanvas is
            /// the canvas it was added to.
            /// </summary>
            private TextBox _floatingBox;
            private GH_Canvas _activeCanvas;
            // Set true while the scroll grip is being dragged, so the textbox losing focus
            // doesn't close the dropdown.
            private bool _suppressLostFocusClose;

            public AutocompleteAttributes(Autocomplete owner) : base(owner) { }

            // ---- Layout ----

            protected override void Layout()
            {
                // Base layout runs first so Bounds.Height holds the standard component height used
                // to center the header.
                base.Layout();

                System.Drawing.PointF p = Pivot;
                float compH  = Math.Max(Bounds.Height, 22f);
                // Example: with compH 22, headerY is p.Y + (22 - 18) / 2 = p.Y + 2, and listTopY
                // below is p.Y + 22.
                float headerY = p.Y + (compH - ROW_H) / 2f;

                _headerBound = new RectangleF(p.X, headerY, W, ROW_H);

                float listTopY = headerY + ROW_H + MARGIN;
                int itemCount  = ((Autocomplete)Owner)?.FilteredItems?.Count ?? 0;
                int visible    = Math.Min(itemCount, MAX_ROWS);

                // Example: 12 filtered items show 8 rows, giving a 144-high list with the scroll
                // track on its rightmost 8 units, and innerH = 22 + 144 + 2 = 168.
                if (_unfolded && itemCount > 0)
                {
                    float listH = visible * ROW_H;
                    _listBound = new RectangleF(p.X, listTopY, W, listH);
                    _scrollTrack = new RectangleF(p.X + W - SCROLL_W, listTopY, SCROLL_W, listH);
                    RecalcGrip(itemCount);
                }
                else
                {
                    _listBound = RectangleF.Empty;
                    _scrollTrack = RectangleF.Empty;
                    _scrollGrip = RectangleF.Empty;
                }

                float innerH = (_unfolded && itemCount > 0)
                    ? (listTopY - p.Y) + visible * ROW_H + MARGIN
                    : compH;

                // The inner width is fixed at W; parameter grips are laid out around it and Bounds
                // grows to include them.
                m_innerBounds = new RectangleF(p.X, p.Y, W, innerH);
                LayoutInputParams(Owner, m_innerBounds);
                LayoutOutputParams(Owner, m_innerBounds);
                Bounds = LayoutBounds(Owner, m_innerBounds);
            }

            /// <summary>
            /// The grip height is the visible share of the track, at least 14, and its top moves
            /// over the free travel by _scrollRatio. Example: a 144 track with 20 items and ratio
            /// 0.5 gives gripH max(14, 57.6) = 57.6, travel 86.4, and a top 43.2 below the track
            /// top. With MAX_ROWS or fewer items the grip fills the track.
            /// </summary>
            private void RecalcGrip(int itemCount)
            {
                if (itemCount <= MAX_ROWS || _scrollTrack.IsEmpty)
                {
                    _scrollGrip = _scrollTrack;
                    return;
                }
                float trackH = _scrollTrack.Height;
                float gripH  = Math.Max(14f, trackH * MAX_ROWS / itemCount);
                float travel = trackH - gripH;
                float gripY  = _scrollTrack.Y + (float)(_scrollRatio * travel);
                _scrollGrip  = new RectangleF(_scrollTrack.X, gripY, _scrollTrack.Width, gripH);
            }

            // Closes the floating dropdown list. expireSolution: true for click-driven closes so
            // the next solution recomputes the filter; false for focus-loss closes where only
            // the visuals need refreshing.
            private void CloseList(bool expireSolution = true)
            {
                // Scroll goes back to the top, so the next open starts at the first row; hover and
                // grip-drag state are cleared as well.
                _unfolded   = false;
                _hoveredIndex = -1;
                _scrollRatio = 0.0;
                _draggingScroll = false;
                _hoverGrip = false;
                // Layout and the expiry or redraw are run through RhinoApp.InvokeOnUiThread, so
                // the canvas is updated on the UI thread even when the close starts from a timer
                // or key handler.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    // Collapse the list space now instead of waiting for the next solution.
                    Layout();
                    if (expireSolution)
                        Owner?.ExpireSolution(true);
                    else
                    {
                        // Just refresh the canvas locally.
                        _activeCanvas?.Invalidate();
                        Instances.ActiveCanvas?.Invalidate();
                    }
                });
            }

            // ---- Rendering ----

            protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
            {
                // Only the Objects channel gets custom drawing; wires and other channels keep the
                // base behavior.
                if (channel != GH_CanvasChannel.Objects)
                {
                    base.Render(canvas, g, channel);
                    return;
                }

                // Draws the standard capsule and parameter grips; the header and list are then
                // painted on top of it.
                base.RenderComponentCapsule(canvas, g, true, false, true, true, true, true);

                // When zoomed out far enough that the fade factor is zero, only the capsule is
                // drawn.
                if (GH_Canvas.ZoomFadeLow <= 0) return;

                var owner = Owner as Autocomplete;

                // Divide by UiScale so HiDPI doesn't enlarge the font.
                float fontSizeToUse = 8f / GH_GraphicsUtil.UiScale;
                // This font and pen are used only for the header; the dropdown creates its own
                // fonts sized by zoom.
                using (var font      = new Font("Courier New", fontSizeToUse, FontStyle.Regular))
                using (var borderPen = new Pen(C_BORDER, 0.5f))
                {
                    RenderHeader(g, owner, font, borderPen);

                    if (_unfolded && (owner?.FilteredItems?.Count ?? 0) > 0)
                        RenderDropdown(canvas, g, owner, borderPen);
                }
            }

            /// <summary>
            /// Picks what the header shows. A selection wins over search text, which wins over a
            /// placeholder whose wording depends on whether Values has any items.
            /// </summary>
            private void RenderHeader(Graphics g, Autocomplete owner, Font font, Pen borderPen)
            {
                bool hasSelection = !string.IsNullOrEmpty(owner?.SelectedDropdownText);
                bool hasSearch    = !hasSelection && !string.IsNullOrEmpty(owner?.SearchText);
                bool hasItems     = (owner?.AllItems?.Count ?? 0) > 0;

                // White background when there is real text to show, light grey behind the
                // placeholder.
                using (var bgBrush = new SolidBrush((hasSelection || hasSearch) ? Color.White : Color.FromArgb(235, 235, 235)))
                    g.FillRectangle(bgBrush, _headerBound);
                g.DrawRectangle(borderPen, _headerBound.X, _headerBound.Y, _headerBound.Width, _headerBound.Height);

                bool showItalicPlaceholder = false;
                string displayText;
                Color txtColor;

                if (hasSelection)
                {
                    displayText = owner.SelectedDropdownText;
                    txtColor    = C_TEXT_NORM;
                    // The selection no longer exists in the current list — show it italic to
                    // flag that it's still recorded but won't produce a valid Index.
                    if ((owner?.IsSelectionResolved ?? true) == false) showItalicPlaceholder = true;
                }
                else if (hasSearch)
                {
                    displayText = owner.SearchText;
                    txtColor    = C_TEXT_ACT;
                }
                else
                {
                    displayText = hasItems ? "Type to filter..." : "Type to search...";
                    txtColor    = Color.Gray;
                }

                Font displayFont = font;
                Font localItalicFont = null;
                // An italic copy of the font is created only for an unresolved selection and
                // disposed once the text is drawn.
                if (showItalicPlaceholder)
                {
                    localItalicFont = new Font(font.FontFamily, font.Size, FontStyle.Italic);
                    displayFont = localItalicFont;
                }

                using (var txtBrush = new SolidBrush(txtColor))
                {
                    g.DrawString(displayText, displayFont, txtBrush,
                        RectangleF.Inflate(_headerBound, -PAD_X, 0),
                        GH_TextRenderingConstants.NearCenter);
                }
                localItalicFont?.Dispose();
            }

            /// <summary>
            /// Draws the open list in control pixels rather than canvas units. Row text is drawn
            /// with a font sized from the zoom instead of being scaled by the canvas transform.
            /// </summary>
            private void RenderDropdown(GH_Canvas canvas, Graphics g, Autocomplete owner, Pen borderPen)
            {
                var items = owner?.FilteredItems ?? new List<string>();
                if (items.Count == 0) return;

                // Project the dropdown rects into control pixels and draw in screen space.
                Rectangle listScreen   = ProjectToControl(canvas, _listBound);
                Rectangle trackScreen  = ProjectToControl(canvas, _scrollTrack);
                RectangleF gripScreen  = _scrollGrip.IsEmpty
                    ? RectangleF.Empty
                    : ProjectToControlF(canvas, _scrollGrip);

                // A list that projects to less than 4 pixels in either direction is not drawn at
                // all.
                if (listScreen.Width < 4 || listScreen.Height < 4) return;

                // Save the graphics state and switch to identity transform for the duration of
                // the dropdown's draw; restored in the finally block.
                var savedTransform = g.Transform;
                var savedClip      = g.Clip;
                g.ResetTransform();

                try
                {
                    using (var bgBrush = new SolidBrush(C_LIST_BG))
                        g.FillRectangle(bgBrush, listScreen);

                    // Example: 20 items at ratio 0.55 give floatOffset 0.55 * 12 = 6.6, so drawing
                    // starts at row 6 shifted up by 0.6 * 18 = 10.8 canvas units, and the clip
                    // hides the part above the list.
                    int total = items.Count;
                    float hiddenCount = Math.Max(0, total - MAX_ROWS);
                    float floatOffset = (float)_scrollRatio * hiddenCount;
                    int startIndex = (int)floatOffset;
                    float pixelOffset = (floatOffset - startIndex) * ROW_H;
                    bool needsScrollbar = total > MAX_ROWS;

                    g.SetClip(new Rectangle(listScreen.Left, listScreen.Top, listScreen.Width, listScreen.Height));

                    float contentRightScreen = listScreen.Width;
                    float canvasZoom         = canvas.Viewport.Zoom;
                    float pxPerPixel         = canvasZoom / GH_GraphicsUtil.UiScale;
                    // Example: zoom 1 and UiScale 1 give size 8; zoom 0.5 gives 4, which is raised
                    // to the minimum of 6.
                    float fontSize           = Math.Max(6f, 8f * pxPerPixel);

                    // The largest AllItems index among the filtered items sets the width of the
                    // index column. Example: a largest index of 123 measures the string 888 and
                    // adds 5 pixels.
                    int maxIndex = 0;
                    for (int i = 0; i < total; i++) { int x = owner?.AllItems?.IndexOf(items[i]) ?? i; if (x > maxIndex) maxIndex = x; }

                    // Reserve a fixed guide column so text and actual indices stay aligned.
                    int idxBoxW;
                    using (var measureFont = new Font("Courier New", fontSize, FontStyle.Regular))
                    {
                        var sampleLabel = new string('8', maxIndex.ToString().Length);
                        idxBoxW = (int)g.MeasureString(sampleLabel, measureFont).Width + 5;
                    }

                    using (var idxFont = new Font("Courier New", fontSize, FontStyle.Regular))
                    using (var txtFont = new Font("Courier New", fontSize, FontStyle.Regular))
                    using (var sepPen = new Pen(C_SEP, 0.5f))
                    using (var idxFmt = new StringFormat())
                    using (var txtFmt = new StringFormat())
                    {
                        idxFmt.Alignment      = StringAlignment.Far;
                        idxFmt.LineAlignment  = StringAlignment.Center;
                        idxFmt.Trimming       = StringTrimming.None;
                        idxFmt.FormatFlags    = StringFormatFlags.NoWrap;

                        txtFmt.Alignment      = StringAlignment.Near;
                        txtFmt.LineAlignment  = StringAlignment.Center;
                        txtFmt.Trimming       = StringTrimming.EllipsisCharacter;
                        txtFmt.FormatFlags    = StringFormatFlags.NoWrap;

                        // Rows are drawn from startIndex onward; rows lying fully above the list
                        // top are skipped, and the loop stops at the first row starting below the
                        // list bottom.
                        for (int v = 0; v < total; v++)
                        {
                            int actual = startIndex + v;
                            if (actual >= total) break;

                            float rowScreenY = listScreen.Top + v * ROW_H * canvasZoom - pixelOffset * canvasZoom;
                            if (rowScreenY + ROW_H * canvasZoom <= listScreen.Top) continue;
                            if (rowScreenY >= listScreen.Bottom) break;

                            var rowRect = new RectangleF(listScreen.Left, rowScreenY, contentRightScreen, ROW_H * canvasZoom);
                            // Highlight priority: the hovered row first, then a row whose text
                            // equals the selection, then the normal color.
                            bool isSel = (items[actual] == owner?.SelectedDropdownText);

                            using (var rowBrush = new SolidBrush(
                                actual == _hoveredIndex ? C_ROW_HOV :
                                isSel             ? C_ROW_SEL :
                                                     C_ROW_NORM))
                                g.FillRectangle(rowBrush, rowRect);

                            g.DrawLine(sepPen, rowRect.Left, rowRect.Bottom - 0.5f, rowRect.Right, rowRect.Bottom - 0.5f);

                            // The number shown is the item's position in AllItems; duplicate
                            // strings all show the index of their first occurrence.
                            int idx = owner?.AllItems?.IndexOf(items[actual]) ?? actual;
                            var idxRect = new RectangleF(rowRect.X + PAD_X, rowRect.Y, idxBoxW - 2, rowRect.Height);
                            using (var idxBrush = new SolidBrush(Color.Black))
                                g.DrawString(idx.ToString(), idxFont, idxBrush, idxRect, idxFmt);

                            // The text column starts after the index column plus padding, and long
                            // text is cut off with an ellipsis.
                            float txtX = listScreen.Left + idxBoxW + PAD_X;
                            var txtRect = new RectangleF(txtX, rowRect.Y, rowRect.Right - txtX - PAD_X, rowRect.Height);
                            using (var txtBrush = new SolidBrush(Color.Black))
                                g.DrawString(items[actual], txtFont, txtBrush, txtRect, txtFmt);
                        }

                        g.ResetClip();

                        // Back to the canvas transform to draw the divider in canvas coordinates.
                        g.Transform = savedTransform;

                        // Draw the index/text divider as a soft vertical "shadow" line spanning
                        // only the list itself — from the top of the dropdown down to its bottom
                        // edge — so it doesn't bleed past the list's outer border.
                        float sepX = _listBound.X + idxBoxW / canvasZoom;
                        // sepX turns the pixel width of the index column back into canvas units by
                        // dividing by zoom, because this line is drawn under the canvas transform.
                        float sepTop = _listBound.Y;
                        float sepBottom = _listBound.Bottom;
                        var prevSmoothing = g.SmoothingMode;
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (var shadowPen = new Pen(Color.FromArgb(80, Color.Black), 1.0f))
                            g.DrawLine(shadowPen, sepX, sepTop, sepX, sepBottom);
                        g.SmoothingMode = prevSmoothing;
                        // Screen-space transform and list clip are restored for the rest of the
                        // block after the divider is drawn.
                        g.ResetTransform();
                        g.SetClip(new Rectangle(listScreen.Left, listScreen.Top, listScreen.Width, listScreen.Height));
                    }

                    // Clear the list-area clip so the scroll indicator and border can draw
                    // outside of the list rect (on top of the rows).
                    g.ResetClip();

                    // Scrollbar chrome (gripper only — no track background).
                    if (needsScrollbar && !trackScreen.IsEmpty && !gripScreen.IsEmpty)
                    {
                        using (var gripBrush = new SolidBrush(_hoverGrip ? C_SCROLL_HOV : C_SCROLL_GRP))
                        using (var gripPath = RoundedRectF(gripScreen))
                        {
                            var prev = g.SmoothingMode;
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.FillPath(gripBrush, gripPath);
                            g.SmoothingMode = prev;
                        }
                    }

                    // Outer border drawn last so it sits on top and stays crisp.
                    using (var listBorderPen = new Pen(C_BORDER, 0.5f))
                        g.DrawRectangle(listBorderPen, listScreen.X, listScreen.Y, listScreen.Width, listScreen.Height);
                }
                finally
                {
                    // The canvas transform and clip are restored even if drawing throws, and the
                    // saved clip region is disposed once it is put back.
                    g.ResetClip();
                    g.Transform = savedTransform;
                    if (savedClip != null) { g.Clip = savedClip; savedClip.Dispose(); }
                }
            }

            // Build a rounded path whose corner diameter equals the rectangle's width.
            private static GraphicsPath RoundedRectF(RectangleF r)
            {
                // The arc box equals the rectangle width, so each end becomes a half circle when
                // the rectangle is taller than it is wide.
                float cornerRadiusIgnored = (r.Width / 2f) * 2f;
                var p = new GraphicsPath();
                p.AddArc(r.X,                r.Y,                 cornerRadiusIgnored, cornerRadiusIgnored, 180, 90);
                p.AddArc(r.Right - cornerRadiusIgnored, r.Y,           cornerRadiusIgnored, cornerRadiusIgnored, 270, 90);
                p.AddArc(r.Right - cornerRadiusIgnored, r.Bottom - cornerRadiusIgnored, cornerRadiusIgnored, cornerRadiusIgnored,   0, 90);
                p.AddArc(r.X,                r.Bottom - cornerRadiusIgnored, cornerRadiusIgnored, cornerRadiusIgnored,  90, 90);
                p.CloseFigure();
                return p;
            }

            private static GraphicsPath RoundedRect(Rectangle r, int radiusHint)
            {
                return RoundedRectF(new RectangleF(r.X, r.Y, r.Width, r.Height));
            }

            // ---- Hit testing ----

            // Canvas-coordinate rectangle → screen-control rectangle (whole pixels, at least 1 px wide and high).
            private static Rectangle ProjectToControl(GH_Canvas canvas, RectangleF canvasRect)
            {
                // Both corners are projected; width and height are truncated to whole pixels and
                // kept at least 1.
                PointF tL = canvas.Viewport.ProjectPoint(new PointF(canvasRect.Left,  canvasRect.Top));
                PointF bR = canvas.Viewport.ProjectPoint(new PointF(canvasRect.Right, canvasRect.Bottom));
                int x = (int)tL.X;
                int y = (int)tL.Y;
                int w = Math.Max(1, (int)(bR.X - tL.X));
                int h = Math.Max(1, (int)(bR.Y - tL.Y));
                return new Rectangle(x, y, w, h);
            }

            private static RectangleF ProjectToControlF(GH_Canvas canvas, RectangleF canvasRect)
            {
                // Same projection without truncation, used for the antialiased grip so it does not
                // jump by whole pixels.
                PointF tL = canvas.Viewport.ProjectPoint(new PointF(canvasRect.Left,  canvasRect.Top));
                PointF bR = canvas.Viewport.ProjectPoint(new PointF(canvasRect.Right, canvasRect.Bottom));
                return new RectangleF(tL.X, tL.Y,
                    Math.Max(1f, bR.X - tL.X), Math.Max(1f, bR.Y - tL.Y));
            }

            private bool InHeader(PointF pt)  => _headerBound.Contains(pt);
            /// <summary>
            /// List, track and grip tests all return false while the list is folded, so rectangles
            /// left from an earlier layout are never hit.
            /// </summary>
            private bool InList(PointF pt)    => _unfolded && !_listBound.IsEmpty     && _listBound.Contains(pt);
            private bool InScrollTrack(PointF pt) => _unfolded && !_scrollTrack.IsEmpty && _scrollTrack.Contains(pt);
            private bool InScrollGrip(PointF pt)  => _unfolded && !_scrollGrip.IsEmpty  && _scrollGrip.Contains(pt);

            /// <summary>
            /// Converts a canvas point to a FilteredItems index by adding the scrolled-off height
            /// to the offset from the list top. Example: 20 items at ratio 0.5 give floatOffset 6;
            /// a point 40 below the list top yields (40 + 108) / 18 = 8.2, so index 8.
            /// </summary>
            private int ItemIndexAt(PointF canvasPt)
            {
                if (!InList(canvasPt)) return -1;
                int count = ((Autocomplete)Owner)?.FilteredItems?.Count ?? 0;
                if (count == 0) return -1;
                float hiddenCount = Math.Max(0, count - MAX_ROWS);
                float floatOffset = (float)_scrollRatio * hiddenCount;

                int visual = (int)((canvasPt.Y - _listBound.Y + floatOffset * ROW_H) / ROW_H);
                if (visual < 0 || visual >= count) return -1;
                return visual;
            }

            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Claim left clicks inside the header or the list so the component isn't dragged.
                if (e.Button != MouseButtons.Left) return base.RespondToMouseDown(sender, e);

                // A press on the header is claimed so the component is not dragged; the text box
                // opens on the matching mouse up.
                if (InHeader(e.CanvasLocation))
                    return GH_ObjectResponse.Handled;

                // Grabbing the grip starts a drag and captures the mouse; _suppressLostFocusClose
                // stops the focus loss from this click from closing the list.
                if (_unfolded && InScrollGrip(e.CanvasLocation))
                {
                    _suppressLostFocusClose = true;
                    _draggingScroll = true;
                    _scrollDragOriginY = e.CanvasLocation.Y;
                    _scrollRatioAtDragStart = _scrollRatio;
                    return GH_ObjectResponse.Capture;
                }

                // A press in the list is claimed; the row is chosen on release.
                if (InList(e.CanvasLocation))
                    return GH_ObjectResponse.Handled;

                return base.RespondToMouseDown(sender, e);
            }

            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (e.Button != MouseButtons.Left) return base.RespondToMouseUp(sender, e);

                var owner = Owner as Autocomplete;
                var ghComp = Owner as GH_Component;

                // Ending a drag clears the suppression flag and gives focus back to the text box
                // so typing can continue.
                if (_draggingScroll)
                {
                    _draggingScroll = false;
                    _suppressLostFocusClose = false;
                    _floatingBox?.Focus();
                    return GH_ObjectResponse.Release;
                }

                if (InHeader(e.CanvasLocation))
                {
                    ShowFloatingTextBox(sender);
                    return GH_ObjectResponse.Handled;
                }

                // A release over the list but not on the scroll track picks the row under the
                // cursor; the undo event is recorded before SelectItem changes the state.
                if (_unfolded && InList(e.CanvasLocation) && !InScrollTrack(e.CanvasLocation))
                {
                    int idx = ItemIndexAt(e.CanvasLocation);
                    var items = owner?.FilteredItems ?? new List<string>();
                    if (idx >= 0 && idx < items.Count)
                    {
                        ghComp?.RecordUndoEvent($"Select {items[idx]}");
                        owner?.SelectItem(idx);
                        DestroyFloatingTextBox();
                        CloseList(true);
                        return GH_ObjectResponse.Handled;
                    }
                }

                // A release anywhere else removes the text box and closes an open list before
                // normal handling continues.
                bool wasOpen = _unfolded;
                DestroyFloatingTextBox();
                if (wasOpen) CloseList(true);
                return base.RespondToMouseUp(sender, e);
            }

            public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Drag-to-scroll: continue while the user is holding the mouse button after
                // grabbing the scroll grip, even if the cursor has wandered off the dropdown.
                if (_draggingScroll && e.Button == MouseButtons.Left)
                {
                    var owner = Owner as Autocomplete;
                    int count = owner?.FilteredItems?.Count ?? 0;
                    // The ratio is the start ratio plus deltaY / travel, clamped to 0..1. Example:
                    // travel 86.4, start 0 and a 43.2 drag downward give 0.5.
                    if (count > MAX_ROWS && _scrollTrack.Height > 0)
                    {
                        float gripH = Math.Max(14f, _scrollTrack.Height * MAX_ROWS / count);
                        float travel = _scrollTrack.Height - gripH;
                        float deltaY = (e.CanvasLocation.Y - _scrollDragOriginY);
                        if (travel > 0)
                            _scrollRatio = Math.Max(0.0, Math.Min(1.0, _scrollRatioAtDragStart + deltaY / travel));
                        RecalcGrip(count);
                        sender.Invalidate();
                    }
                    return GH_ObjectResponse.Handled;
                }

                // Hover state for scrollbar + row hover highlight.
                if (_unfolded)
                {
                    // The canvas is redrawn only when the grip hover or the hovered row actually
                    // changes.
                    bool newHoverGrip = InScrollGrip(e.CanvasLocation);
                    if (newHoverGrip != _hoverGrip)
                    {
                        _hoverGrip = newHoverGrip;
                        sender.Invalidate();
                    }

                    // The scroll track is excluded, so the rightmost strip never highlights a row.
                    int newHover = (InScrollTrack(e.CanvasLocation) || !InList(e.CanvasLocation))
                        ? -1 : ItemIndexAt(e.CanvasLocation);
                    if (newHover != _hoveredIndex)
                    {
                        _hoveredIndex = newHover;
                        sender.Invalidate();
                    }
                }

                // Entering the header or list captures the mouse and shows an I-beam (an arrow
                // over the scroll track); leaving releases it and resets the cursor.
                bool isOver = InHeader(e.CanvasLocation) || InList(e.CanvasLocation);

                if (isOver && !_mouseOver)
                {
                    _mouseOver = true;
                    sender.Cursor = InScrollTrack(e.CanvasLocation) ? Cursors.Default : Cursors.IBeam;
                    return GH_ObjectResponse.Capture;
                }
                if (!isOver && _mouseOver)
                {
                    _mouseOver = false;
                    Instances.CursorServer.ResetCursor(sender);
                    return GH_ObjectResponse.Release;
                }
                if (isOver)
                    sender.Cursor = InScrollTrack(e.CanvasLocation) ? Cursors.Default : Cursors.IBeam;

                return base.RespondToMouseMove(sender, e);
            }

            // ---- Floating TextBox ----

            private void ShowFloatingTextBox(GH_Canvas canvas)
            {
                // Any earlier box is removed first, so at most one text box exists at a time.
                DestroyFloatingTextBox();
                _activeCanvas = canvas;

                var owner = Owner as Autocomplete;

                // Header box geometry, projected from canvas to screen (whole pixels).
                PointF tL = canvas.Viewport.ProjectPoint(new PointF(_headerBound.Left,  _headerBound.Top));
                PointF bR = canvas.Viewport.ProjectPoint(new PointF(_headerBound.Right, _headerBound.Bottom));
                // The header corners are projected and rounded to whole pixels so the box sits
                // exactly over the header.
                int hx = (int)Math.Round(tL.X);
                int hy = (int)Math.Round(tL.Y);
                int hw = (int)Math.Round(bR.X - tL.X);
                int hh = (int)Math.Round(bR.Y - tL.Y);

                // Match the same font size the dropdown rows use. The list rows scale with the
                // canvas zoom and divide by UiScale for HiDPI; mirror both here.
                float canvasZoom    = canvas.Viewport.Zoom;
                float pxPerPixel    = canvasZoom / GH_GraphicsUtil.UiScale;
                float fontSize      = Math.Max(6f, 8f * pxPerPixel);

                // Editing starts from the selection if there is one, otherwise from the current
                // search text.
                string initialText = string.IsNullOrEmpty(owner?.SelectedDropdownText)
                    ? owner?.SearchText ?? ""
                    : owner.SelectedDropdownText;

                // Vertically center a single line of text inside the box by padding the top by
                // half the leftover gap.
                float tbFontHeightAt8 = 96f;
                int lineHeightAt8;
                // Line height of the box font measured at 96 dpi; topPad is half the space left in
                // the header height, never negative.
                using (Font measure = new Font("Courier New", fontSize, FontStyle.Regular))
                    lineHeightAt8 = (int)Math.Ceiling(measure.GetHeight(tbFontHeightAt8));
                int topPad = Math.Max(0, (hh - lineHeightAt8) / 2);

                var tb = new TextBox
                {
                    Location  = new Point(hx, hy),
                    Size      = new Size(hw - 1, hh),
                    Text      = initialText,
                    Font      = new Font("Courier New", fontSize, FontStyle.Regular),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    Multiline = true,
                    WordWrap  = false,
                    AcceptsReturn = false,
                    Padding   = new Padding(0, topPad, 0, 0)
                };
                _floatingBox = tb;
                // All text is selected so the first keystroke replaces it.
                _floatingBox.SelectAll();
                // Each edit refilters through SetSearchText, resets scroll and hover, and expires
                // the solution. The list opens only once the text differs from the starting text,
                // is non-empty and matches something. When the open state changes, Layout runs
                // before the expiry so the component resizes.
                _floatingBox.TextChanged += (s, ev) =>
                {
                    var o = Owner as Autocomplete;
                    o?.SetSearchText(_floatingBox.Text);
                    _scrollRatio = 0;
                    _hoveredIndex = -1;

                    bool shouldOpen = (_floatingBox.Text != initialText) && !string.IsNullOrEmpty(_floatingBox.Text) &&
                                      (o?.FilteredItems?.Count ?? 0) > 0;
                    if (_unfolded != shouldOpen)
                    {
                        _unfolded = shouldOpen;
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            Layout();
                            Owner?.ExpireSolution(true);
                        });
                    }
                    else
                    {
                        Owner?.ExpireSolution(true);
                    }
                    canvas.Invalidate();
                };
                _floatingBox.KeyDown += (s, ev) =>
                {
                    var o = Owner as Autocomplete;
                    var items = o?.FilteredItems ?? new List<string>();

                    // Up and Down move the highlight within 0 to count - 1 and scroll it into
                    // view; starting from -1, both keys land on row 0. The keys are consumed even
                    // while the list is closed.
                    if (ev.KeyCode == Keys.Down)
                    {
                        ev.Handled = true;
                        if (_unfolded && items.Count > 0)
                        {
                            _hoveredIndex = Math.Min(_hoveredIndex + 1, items.Count - 1);
                            EnsureIndexVisible(_hoveredIndex, items.Count);
                            canvas.Invalidate();
                        }
                    }
                    else if (ev.KeyCode == Keys.Up)
                    {
                        ev.Handled = true;
                        if (_unfolded && items.Count > 0)
                        {
                            _hoveredIndex = Math.Max(_hoveredIndex - 1, 0);
                            EnsureIndexVisible(_hoveredIndex, items.Count);
                            canvas.Invalidate();
                        }
                    }
                    else if (ev.KeyCode == Keys.Enter)
                    {
                        ev.Handled = true;
                        if (_unfolded && items.Count > 0)
                        {
                            // Enter picks the highlighted row, or the first row when none is
                            // highlighted, and ends editing whether or not anything was picked.
                            int idx = _hoveredIndex >= 0 ? _hoveredIndex : 0;
                            (Owner as GH_Component)?.RecordUndoEvent($"Select {items[idx]}");
                            o?.SelectItem(idx);
                        }
                        DestroyFloatingTextBox();
                        CloseList(true);
                    }
                    else if (ev.KeyCode == Keys.Escape)
                    {
                        // Escape clears the search text and filter but leaves an existing
                        // selection in place.
                        ev.Handled = true;
                        o?.SetSearchText("");
                        DestroyFloatingTextBox();
                        CloseList(true);
                    }
                };
                _floatingBox.LostFocus += (s, ev) =>
                {
                    // Defer the close briefly; it is skipped while a scroll-grip drag
                    // suppresses it.
                    var t = new Timer { Interval = 150 };
                    t.Tick += (ts, te) =>
                    {
                        t.Stop();
                        t.Dispose();
                        // The flag is checked after the delay, so a grip press arriving just after
                        // the focus loss still keeps the list open; otherwise the close only
                        // redraws and does not expire the solution.
                        if (_suppressLostFocusClose) return;
                        DestroyFloatingTextBox();
                        if (_unfolded) CloseList(false);
                    };
                    t.Start();
                };

                // The box is added as a child control of the canvas, brought above it and given
                // focus.
                _activeCanvas.Controls.Add(_floatingBox);
                _floatingBox.BringToFront();
                _floatingBox.Focus();
            }

            /// <summary>
            /// The field is cleared before removal, so any call made while the box is being removed
            /// finds null and returns; errors during removal are ignored.
            /// </summary>
            private void DestroyFloatingTextBox()
            {
                if (_floatingBox == null) return;
                var tb = _floatingBox;
                _floatingBox = null;
                try
                {
                    if (tb.Parent != null) tb.Parent.Controls.Remove(tb);
                    tb.Dispose();
                }
                catch { }
            }

            /// <summary>
            /// Moves _scrollRatio by the least amount that brings index among the MAX_ROWS visible
            /// rows. Example: 20 items and index 10 give minRatio 3/12 = 0.25 and maxRatio 10/12; a
            /// ratio of 0 becomes 0.25, which shows rows 3 to 10.
            /// </summary>
            private void EnsureIndexVisible(int index, int totalItems)
            {
                if (totalItems <= MAX_ROWS)
                {
                    _scrollRatio = 0;
                    return;
                }

                double minRatio = (double)(index - MAX_ROWS + 1) / (totalItems - MAX_ROWS);
                double maxRatio = (double)(index) / (totalItems - MAX_ROWS);
                minRatio = Math.Max(0.0, Math.Min(1.0, minRatio));
                maxRatio = Math.Max(0.0, Math.Min(1.0, maxRatio));

                if (_scrollRatio < minRatio) _scrollRatio = minRatio;
                if (_scrollRatio > maxRatio) _scrollRatio = maxRatio;

                RecalcGrip(totalItems);
            }
        }

        // ------------------------------------------------------------
        //  State accessors used by the attributes object
        // ------------------------------------------------------------

        public void SetSearchText(string text)
        {
            // Null becomes empty before filtering, so SearchText is never null after this call.
            SearchText = text ?? "";
            ApplyFilter(SearchText);
        }

        public void SelectItem(int filteredIndex)
        {
            // Takes an index into FilteredItems; out-of-range values are ignored. The selected
            // text is always updated, but the last good pair only when the text is found in
            // AllItems.
            if (filteredIndex < 0 || filteredIndex >= FilteredItems.Count) return;
            SelectedDropdownText = FilteredItems[filteredIndex];
            int origIdx = AllItems.IndexOf(SelectedDropdownText);
            if (origIdx >= 0)
            {
                _lastGoodKey   = SelectedDropdownText;
                _lastGoodIndex = origIdx;
                IsSelectionResolved = true;
            }
        }

        public void SetAllItems(List<string> items)
        {
            // Refilters with the current search, so FilteredItems follows the new list straight
            // away.
            AllItems = items ?? new List<string>();
            ApplyFilter(SearchText);
        }

        private void ApplyFilter(string query)
        {
            // The result replaces FilteredItems wholesale, so indices taken from the earlier list
            // no longer apply.
            FilteredItems = FuzzyMatcher.Filter(query, AllItems);
        }

        private int ResolveSelectedIndex()
        {
            // Finds the selection in AllItems: an exact match first, then the first item whose
            // FuzzyMatcher.Normalize form equals the selection's. Returns -1 when nothing is
            // selected, the list is empty or nothing matches.
            if (string.IsNullOrEmpty(SelectedDropdownText) || AllItems.Count == 0) return -1;
            int exact = AllItems.IndexOf(SelectedDropdownText);
            if (exact >= 0) return exact;
            string normSelected = FuzzyMatcher.Normalize(SelectedDropdownText);
            for (int i = 0; i < AllItems.Count; i++)
                if (FuzzyMatcher.Normalize(AllItems[i]) == normSelected) return i;
            return -1;
        }

        // ------------------------------------------------------------
        //  Inputs / Outputs
        // ------------------------------------------------------------

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Optional, so the component still solves with nothing connected; AllItems is then
            // empty.
            pManager.AddTextParameter("Values", "Values", "Searchable text options.", GH_ParamAccess.list);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Both outputs are item access; multi-match mode still writes one entry per query
            // through SetDataList.
            pManager.AddTextParameter("Key", "Key", "Matched string.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Index", "Idx", "Index of the matched string in the input list.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Each solution replaces AllItems and refilters before either mode runs.
            List<string> values = new List<string>();
            DA.GetDataList(0, values);
            SetAllItems(values);

            if (_isSingleMatch)
            {
                // With no selection both outputs are null and the state counts as resolved.
                if (string.IsNullOrEmpty(SelectedDropdownText))
                {
                    DA.SetData(0, null);
                    DA.SetData(1, null);
                    IsSelectionResolved = true;
                    return;
                }

                // With an empty Values list the last good pair keeps flowing out but the header is
                // marked unresolved; without one, only the selected text is output and the index
                // is null.
                if (AllItems.Count == 0)
                {
                    IsSelectionResolved = false;
                    if (!string.IsNullOrEmpty(_lastGoodKey))
                    {
                        DA.SetData(0, _lastGoodKey);
                        DA.SetData(1, _lastGoodIndex);
                    }
                    else
                    {
                        DA.SetData(0, SelectedDropdownText);
                        DA.SetData(1, null);
                    }
                    return;
                }

                // When found, the pair is stored as the new last good pair for later empty-list
                // solutions.
                int index = ResolveSelectedIndex();
                if (index >= 0)
                {
                    _lastGoodKey       = SelectedDropdownText;
                    _lastGoodIndex     = index;
                    IsSelectionResolved = true;
                    DA.SetData(0, SelectedDropdownText);
                    DA.SetData(1, index);
                    return;
                }

                // The selection is not in the list: the key is still output, but the index is
                // null.
                IsSelectionResolved = false;
                DA.SetData(0, SelectedDropdownText);
                DA.SetData(1, null);
                return;
            }

            // Multi-Match mode: read queries and emit best match for each.
            List<string> queries = new List<string>();
            DA.GetDataList(1, queries);

            var keys   = new List<GH_String>();
            var idxs   = new List<GH_Integer>();

            // One key and one index per query; empty queries and queries without matches add nulls
            // so both outputs stay aligned with the query list. IndexOf gives the first occurrence
            // when Values has duplicates.
            foreach (var q in queries)
            {
                if (string.IsNullOrEmpty(q)) { keys.Add(null); idxs.Add(null); continue; }
                var r = FuzzyMatcher.Filter(q, AllItems);
                if (r.Count > 0)
                {
                    string best = r[0];
                    keys.Add(new GH_String(best));
                    idxs.Add(new GH_Integer(AllItems.IndexOf(best)));
                }
                else
                {
                    keys.Add(null);
                    idxs.Add(null);
                }
            }

            DA.SetDataList(0, keys);
            DA.SetDataList(1, idxs);
        }

        // ---- Variable params ----

        public bool CanInsertParameter(GH_ParameterSide side, int index)   => false;
        /// <summary>
        /// Together with CanInsertParameter this refuses inserting and removing inputs from the
        /// canvas; the Query input is added and removed only by ToggleMatchMode.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index)  => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            return new Param_String();
        }
        public bool DestroyParameter(GH_ParameterSide side, int index)     => false;
        public void VariableParameterMaintenance()
        {
        }

        // ---- Component metadata ----

        public override bool     IsPreviewCapable => true;
        /// <summary>
        /// Places the component in the secondary group of its subcategory panel.
        /// </summary>
        public override GH_Exposure Exposure      => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => StreetDataInsight.Properties.Resources.AutoComplete;
        /// <summary>
        /// Fixed identifier Grasshopper uses to find this component type in saved documents;
        /// changing it stops existing files from loading it.
        /// </summary>
        public override Guid     ComponentGuid    => new Guid("3EE14AEF-FCCA-400F-AB64-69BEA61F07EB");
    }
}
