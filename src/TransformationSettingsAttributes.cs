/*
 * Custom Grasshopper canvas attributes for a TransformationSettings component. They widen the
 * standard component box to at least 154 units and stretch its parameter grips to the outer edges.
 * Below the box they add a "Conditions" button and, when tableExpanded is set, a table of round
 * toggles. Layout computes buttonArea and tableArea, and Render draws them. A full-detail draw
 * also stores each toggle's hit rectangle in checkboxAreas, and RespondToMouseDown reads those
 * rectangles to flip the owner's boolean flags and expire its solution. The mouseOver and
 * mouseDown flags are shared between the mouse handlers and RenderButton to shade the button.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace StreetDataInsight
{
    /// <summary>
    /// Replaces the default component look. The owner must be a TransformationSettings for the
    /// table toggles and the button callback to reach it.
    /// </summary>
    public class TransformationSettingsAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Row captions in display order. The count sets the table height in Layout and the loop
        /// bounds when drawing, and each row index must match the same row in checkboxIds.
        /// </summary>
        private static readonly string[] rowLabels = { "Translation", "Scale", "Rotation", "Shear", "Mirror", "Perspective" };
        /// <summary>
        /// Header captions for the three value columns. DrawRowCells also loops over exactly three
        /// columns, so this length must stay three.
        /// </summary>
        private static readonly string[] colLabels = { "X", "Y", "Z" };
        /// <summary>
        /// Toggle id for each row and column. A null cell is drawn as a dash and gets no hit area.
        /// Each id must appear in GetCheckboxState and SetCheckboxState, or it always reads false
        /// and clicks on it change nothing.
        /// </summary>
        private static readonly string[][] checkboxIds = new string[][]
        {
            new[] { "dx", "dy", null },
            new[] { "sx", "sy", null },
            new[] { "rx", "ry", "rz" },
            new[] { "kx", "ky", null },
            new[] { "mx", "my", null },
            new[] { "hpx", "hpy", "hpz" }
        };

        // === КОНСТАНТЫ ===
        private const float COL0_WIDTH = 80f;
        /// <summary>
        /// COL0_WIDTH and COL_WIDTH are relative units, not pixels. DrawTable scales them so the
        /// label column plus three value columns fill the table width, keeping an 80:20:20:20
        /// ratio.
        /// </summary>
        private const float COL_WIDTH = 20f;
        private const float PADDING = 5f;
        /// <summary>
        /// The button and table are drawn inset by this amount on every side, and the table height
        /// adds twice this value so that nothing is lost to the inset.
        /// </summary>
        private const float INFLATE_OFFSET = 2f;
        /// <summary>
        /// Height shared by the button, the table header and every table row.
        /// </summary>
        private const float ROW_HEIGHT = 22f;
        /// <summary>
        /// Diameter of each toggle circle, which is centered inside its cell.
        /// </summary>
        private const float RADIO_SIZE = 12f;

        // === УПРОЩЕННОЕ СОСТОЯНИЕ ===
        private bool mouseOver = false;
        /// <summary>
        /// Set when a press lands on the button and cleared on mouse up. While it is set,
        /// RenderButton skips the highlight, giving a pressed look.
        /// </summary>
        private bool mouseDown = false;
        /// <summary>
        /// Shrunk inward by INFLATE_OFFSET at the end of Layout, so hit tests and button drawing
        /// both use the inset rectangle.
        /// </summary>
        private RectangleF buttonArea;
        /// <summary>
        /// Full table strip under the button, including its inset margin. Its height is zero when
        /// the table is collapsed.
        /// </summary>
        private RectangleF tableArea;
        /// <summary>
        /// Keyed by toggle id. It is refilled on every full-detail table draw and emptied in
        /// skeleton mode, so clicks can only hit toggles that were last drawn in detail.
        /// </summary>
        private Dictionary<string, RectangleF> checkboxAreas;

        // === АНИМАЦИОННОЕ СОСТОЯНИЕ ===
        public bool tableExpanded = true; // развернут по умолчанию
        /// <summary>
        /// Empty until the first Layout. After that it holds the rounded pivot from the previous
        /// layout.
        /// </summary>
        private PointF lastPivot = PointF.Empty; // для синхронизации с перемещением компонента

        /// <summary>
        /// The dictionary is created here because RespondToMouseDown may iterate it before any
        /// table has been drawn.
        /// </summary>
        public TransformationSettingsAttributes(TransformationSettings owner) : base(owner)
        {
            // Starts empty, so clicks before the first detailed draw fall through to the base
            // handler.
            checkboxAreas = new Dictionary<string, RectangleF>();
        }

        // === СПРАВОЧНЫЙ МЕТОД ДЛЯ СКЕЛЕТНОГО РЕЖИМА ===
        private bool IsSkeletonMode(GH_Canvas canvas)
        {
            // Абсолютное правило для скелетного режима
            return canvas.Viewport.Zoom < 0.5f || GH_Canvas.ZoomFadeLow == 0;
        }

        // === LAYOUT ===
        protected override void Layout()
        {
            // Snaps the pivot to whole canvas units, so the layout below starts from integer
            // coordinates.
            Pivot = GH_Convert.ToPoint(Pivot);

            // 2.2 Синхронизация при перемещении компонента
            bool pivotChanged = false;
            // Marks the pivot as moved when it has shifted more than 0.1 units on either axis
            // since the last layout. A first layout with an empty lastPivot is not counted as a
            // move.
            if (lastPivot != PointF.Empty && (Math.Abs(Pivot.X - lastPivot.X) > 0.1f || Math.Abs(Pivot.Y - lastPivot.Y) > 0.1f))
            {
                pivotChanged = true;
            }

            // Базовая capsule
            m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, 24, 24);
            // Grips are first laid out around a fixed 24 by 24 box at the pivot. LayoutBounds then
            // returns that box joined with every grip.
            LayoutInputParams(Owner, m_innerBounds);
            // Output grips are placed the same way as the inputs, on the right side of the 24 by
            // 24 box.
            LayoutOutputParams(Owner, m_innerBounds);

            // Стандартные границы с параметрами
            var bounds = LayoutBounds(Owner, m_innerBounds);

            // Центрирование относительно pivot
            PointF newPivot;
            // 2.1 Правила позиционирования
            if (pivotChanged || lastPivot == PointF.Empty)
            {
                // Компонент перемещен или первый расчет - выравнивание по центру
                newPivot = new PointF(bounds.X + bounds.Width / 2, bounds.Y);
            }
            else
            {
                // Таблица развернулась/свернулась - выравнивание по центру
                newPivot = new PointF(bounds.X + bounds.Width / 2, bounds.Y);
            }

            // Обновляем lastPivot
            lastPivot = new PointF(Pivot.X, Pivot.Y);

            // Ширина: минимум для кнопки, таблица может быть шире
            float minWidth = 154f; // минимальная ширина для кнопки
            // Enforces the minimum width needed by the button. For example, laid-out bounds 60
            // wide become 154, while bounds 200 wide stay 200.
            float totalWidth = Math.Max(bounds.Width, minWidth);

            // Пересчитываем боунды с новой шириной, центрируя по X
            Bounds = new RectangleF(
                newPivot.X - totalWidth / 2,
                newPivot.Y,
                totalWidth,
                bounds.Height
            );

            // Смещение параметров от центра капсулы к центру компонента
            float capsuleCenterX = bounds.X + bounds.Width / 2;
            // Center of the widened Bounds, compared below with the center of the laid-out bounds
            // to get the horizontal shift applied to the grips.
            float currentCenterX = Bounds.X + Bounds.Width / 2;
            // Horizontal offset added to the inner box and to every grip, so they follow the
            // recentered body.
            var deltaX = currentCenterX - capsuleCenterX;

            // Корректируем внутренние границы
            m_innerBounds.X += deltaX;

            // Смещаем все параметры
            foreach (var param in Owner.Params.Input)
            {
                // Parameters without attributes are skipped; they have no bounds to move.
                if (param.Attributes != null)
                {
                    // RectangleF is a struct, so the bounds are copied, edited and written back
                    // through the property.
                    var bounds1 = param.Attributes.Bounds;
                    bounds1.X += deltaX;
                    param.Attributes.Bounds = bounds1;
                }
            }

            // Output grips receive the same horizontal offset as the inputs.
            foreach (var param in Owner.Params.Output)
            {
                if (param.Attributes != null)
                {
                    var bounds1 = param.Attributes.Bounds;
                    bounds1.X += deltaX;
                    param.Attributes.Bounds = bounds1;
                }
            }

            // Растягиваем левые параметры до левого края компонента
            foreach (var param in Owner.Params.Input)
            {
                // The left edge of each input grip is moved to the body's left edge while its
                // right edge stays fixed. For example, Left 100 and a grip at X 145 with width 15
                // become X 100 with width 60.
                if (param.Attributes != null)
                {
                    var bounds1 = param.Attributes.Bounds;
                    float right = bounds1.Right;
                    bounds1.X = Bounds.Left; // Левый край компонента
                    bounds1.Width = right - Bounds.Left; // Растягиваем до правого края параметра
                    param.Attributes.Bounds = bounds1;
                }
            }

            // Растягиваем правые параметры до правого края компонента
            foreach (var param in Owner.Params.Output)
            {
                if (param.Attributes != null)
                {
                    // The left edge of each output grip stays fixed and its width grows to reach
                    // the body's right edge.
                    var bounds1 = param.Attributes.Bounds;
                    float left = bounds1.Left;
                    bounds1.Width = Bounds.Right - left; // Растягиваем до правого края компонента
                    param.Attributes.Bounds = bounds1;
                }
            }

            // Кнопка на всю ширину под компонентом
            float buttonX = Bounds.X;
            // The button row sits directly under the parameter body and spans its full width
            // before it is inset.
            buttonArea = new RectangleF(buttonX, Bounds.Bottom, Bounds.Width, ROW_HEIGHT);

            // Полная область таблицы (для взаимодействия)
            float tableHeight = tableExpanded ? PADDING + (ROW_HEIGHT * (rowLabels.Length + 1)) + PADDING + INFLATE_OFFSET * 2 : 0;
            // The table starts directly below the button row, at the same width.
            tableArea = new RectangleF(buttonX, buttonArea.Bottom, Bounds.Width, tableHeight);

            // Расширяем bounds до размеров кнопки
            Bounds = RectangleF.Union(Bounds, buttonArea);

            // Если таблица развернута - расширяем и её
            if (tableExpanded)
            {
                // The table only counts toward the selectable and drawable bounds while it is
                // expanded.
                Bounds = RectangleF.Union(Bounds, tableArea);
            }

            // Insetting happens after the unions, so Bounds keeps the full row while the button
            // shrinks. For example, 154 by 22 becomes 150 by 18.
            buttonArea.Inflate(-INFLATE_OFFSET, -INFLATE_OFFSET);
        }

        // === RENDER ===
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // The base class draws the standard body, grips and wires first. The extra rows are
            // drawn only on the Objects channel.
            base.Render(canvas, graphics, channel);

            // Wires and other channels need nothing extra here.
            if (channel != GH_CanvasChannel.Objects) return;

            // Рендерим таблицу
            if (tableExpanded)
            {
                // The table is drawn before the button, but their areas do not overlap.
                RenderTable(canvas, graphics);
            }

            // Рендерим кнопку
            RenderButton(canvas, graphics);
        }

        private void RenderTable(GH_Canvas canvas, Graphics graphics)
        {
            // The area is inset by the same offset as the button, so the table edges line up with
            // it.
            RectangleF renderArea = tableArea;
            renderArea.Inflate(-INFLATE_OFFSET, -INFLATE_OFFSET);

            // Единый background для всей таблицы
            using (var tableBack = new SolidBrush(Color.White))
            using (var tableBorder = new Pen(Color.Black, 1.0f))
            {
                // Базовый фон
                graphics.FillRectangle(tableBack, renderArea);

                // Детальный контент (если не скелетный режим)
                if (IsSkeletonMode(canvas))
                {
                    // Очищаем checkboxAreas для скелетного режима
                    checkboxAreas.Clear();
                    // В скелетном режиме - рендерим скелет таблицы
                    DrawTableSkeleton(graphics, renderArea);
                }
                else
                {
                    // В обычном режиме - рендерим детали таблицы
                    DrawTable(graphics, renderArea);
                }

                // Единая рамка
                graphics.DrawRectangle(tableBorder,
                    renderArea.X, renderArea.Y, renderArea.Width, renderArea.Height);
            }
        }

        /// <summary>
        /// Low-zoom placeholder that draws only the header bar and the alternating row bars, with
        /// no text or toggles.
        /// </summary>
        private void DrawTableSkeleton(Graphics graphics, RectangleF area)
        {
            // Скелетный режим: рендерим прямоугольники, соответствующие структуре таблицы

            int gridAlpha = GH_Canvas.ZoomFadeMedium;

            // At zero alpha the bars would be invisible, so drawing stops and only the white
            // background and border remain.
            if (gridAlpha <= 0) return;

            float startX = area.X + PADDING;
            float startY = area.Y + PADDING;
            // A single bar spans the whole inner width, because column splits are not drawn at
            // this zoom.
            float col1Width = area.Width - PADDING * 2;

            using (var headerBase = new SolidBrush(Color.FromArgb(gridAlpha, 215, 215, 215)))
            using (var rowDark = new SolidBrush(Color.FromArgb(gridAlpha, 248, 248, 248)))
            using (var rowLight = new SolidBrush(Color.FromArgb(gridAlpha, 236, 236, 236)))
            {
                // Заголовочный прямоугольник
                graphics.FillRectangle(headerBase, startX, startY, col1Width, ROW_HEIGHT);

                // Строки таблицы с чередующимися цветами
                for (int row = 0; row < rowLabels.Length; row++)
                {
                    // Row zero is the header, so data row i starts (i + 1) row heights below
                    // startY.
                    float rowY = startY + (row + 1) * ROW_HEIGHT;
                    // Even rows use the 236 grey brush and odd rows use the 248 grey brush.
                    Brush currentRow = (row % 2 == 0) ? rowLight : rowDark;
                    graphics.FillRectangle(currentRow, startX, rowY, col1Width, ROW_HEIGHT);
                }
            }
        }

        /// <summary>
        /// Draws the button as a white capsule, shaded to match the component's selected and locked
        /// state.
        /// </summary>
        private void RenderButton(GH_Canvas canvas, Graphics graphics)
        {
            // Рендерим кнопку напрямую
            var impliedStyle = GH_CapsuleRenderEngine.GetImpliedStyle(GH_Palette.White, Selected, Owner.Locked, true);

            // The capsule is created fresh on each draw and disposed at the end of the using
            // block.
            using (var capsule = GH_Capsule.CreateTextCapsule(buttonArea, buttonArea, GH_Palette.White, "Conditions", 2, 9))
            {
                capsule.RenderEngine.RenderBackground(graphics, canvas.Viewport.Zoom, impliedStyle);

                // Leaving out the highlight while the button is pressed makes it look sunk.
                if (!mouseDown)
                    capsule.RenderEngine.RenderHighlight(graphics);

                capsule.RenderEngine.RenderOutlines(graphics, canvas.Viewport.Zoom, impliedStyle);

                if (mouseOver)
                {
                    // A gray overlay at alpha 50 marks hover over the button.
                    var mouseDark = Color.FromArgb(50, Color.Gray);
                    capsule.RenderEngine.RenderBackground_Alternative(graphics, mouseDark, false);
                }

                capsule.RenderEngine.RenderText(graphics, Color.White);
            }
        }


        /// <summary>
        /// Draws the detailed table and rebuilds the toggle hit rectangles from scratch.
        /// </summary>
        private void DrawTable(Graphics graphics, RectangleF area)
        {
            // Полная таблица: рендерим все компоненты таблицы

            checkboxAreas.Clear();
            // Text and toggle alpha fade with zoom, using the same low fade level that triggers
            // skeleton mode.
            int textAlpha = GH_Canvas.ZoomFadeLow;

            using (var headerFont = new Font(GH_FontServer.Standard.FontFamily, 7f, FontStyle.Bold))
            using (var cellFont = new Font(GH_FontServer.Standard.FontFamily, 6.5f, FontStyle.Regular))
            using (var centerFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var leftFormat = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
            using (var gridPen = new Pen(Color.FromArgb(200, 200, 200), 1.0f))
            using (var headerBrush = new SolidBrush(Color.FromArgb(240, 240, 240)))
            using (var textBrush = new SolidBrush(Color.FromArgb(textAlpha, Color.Black)))
            {
                // For the minimum width: the table is 154, the inset makes it 150, and the padding
                // leaves 140, so scale is 140 / 140 = 1 with columns of 80 and 20 units. A
                // 294-wide table gives scale 2.
                float tableWidth = area.Width - PADDING * 2;

                float totalUnits = COL0_WIDTH + (COL_WIDTH * 3);
                float scale = tableWidth / totalUnits;

                float col0Width = COL0_WIDTH * scale;
                float colWidth = COL_WIDTH * scale;

                // Стартовые координаты
                float startX = area.X + PADDING;
                float startY = area.Y + PADDING;

                // Заголовок таблицы
                DrawTableHeader(graphics, startX, startY, col0Width, colWidth, headerFont, gridPen, headerBrush, textBrush, centerFormat, leftFormat);

                // Строки таблицы
                DrawTableRows(graphics, startX, startY, col0Width, colWidth, cellFont, gridPen, textBrush, centerFormat, leftFormat, textAlpha);
            }
        }

        /// <summary>
        /// Draws a shaded header strip with the "Transformation" caption and the X, Y and Z
        /// captions.
        /// </summary>
        private void DrawTableHeader(Graphics graphics, float startX, float startY, float col0Width, float colWidth,
            Font headerFont, Pen gridPen, Brush headerBrush, Brush textBrush, StringFormat centerFormat, StringFormat leftFormat)
        {
            float totalWidth = col0Width + colWidth * 3;

            // Общая подложка на все три колонки
            RectangleF headerBackgroundRect = new RectangleF(startX, startY, totalWidth, ROW_HEIGHT);
            graphics.FillRectangle(headerBrush, headerBackgroundRect);
            graphics.DrawRectangle(gridPen,
                headerBackgroundRect.X, headerBackgroundRect.Y,
                headerBackgroundRect.Width, headerBackgroundRect.Height);

            // Текст первой колонки
            RectangleF titleRect = new RectangleF(startX + 2, startY, col0Width - 2, ROW_HEIGHT);
            // The caption is inset by 2 units so it does not touch the left border.
            graphics.DrawString("Transformation", headerFont, textBrush, titleRect, leftFormat);

            // Разделители между колонками заголовка
            for (int col = 0; col < colLabels.Length; col++)
            {
                // Left edge of value column col. A divider line is drawn there, so the first
                // divider separates the caption column.
                float currentColX = startX + col0Width + (col * colWidth);

                // Текст колонки X, Y, Z
                RectangleF headerRect = new RectangleF(currentColX, startY, colWidth, ROW_HEIGHT);
                graphics.DrawString(colLabels[col], headerFont, textBrush, headerRect, centerFormat);

                // Разделитель между колонками
                graphics.DrawLine(gridPen, currentColX, startY, currentColX, startY + ROW_HEIGHT);
            }
        }

        /// <summary>
        /// Draws each data row: background, outline, caption, caption divider and then its cells.
        /// </summary>
        private void DrawTableRows(Graphics graphics, float startX, float startY, float col0Width, float colWidth,
            Font cellFont, Pen gridPen, Brush textBrush, StringFormat centerFormat, StringFormat leftFormat, int textAlpha)
        {
            // The cast can give null. GetCheckboxState then reports every toggle as off.
            TransformationSettings owner = Owner as TransformationSettings;
            float totalWidth = col0Width + colWidth * 3;

            using (var rowAlternate = new SolidBrush(Color.FromArgb(250, 250, 250)))
            {
                for (int row = 0; row < rowLabels.Length; row++)
                {
                    float rowY = startY + (row + 1) * ROW_HEIGHT;

                    // Фон строки (альтернирующий)
                    RectangleF rowRect = new RectangleF(startX, rowY, totalWidth, ROW_HEIGHT);
                    // Only even rows get the 250 grey fill; odd rows keep the white table
                    // background.
                    if (row % 2 == 0) graphics.FillRectangle(rowAlternate, rowRect);
                    // Тонкая линия рамки всей строки (без разделителей)
                    graphics.DrawRectangle(gridPen, rowRect.X, rowRect.Y, rowRect.Width, rowRect.Height);

                    // Ячейка первой колонки (надписи в первой колонке)
                    RectangleF labelRect = new RectangleF(startX + 2, rowY, col0Width - 2, ROW_HEIGHT);
                    graphics.DrawString(rowLabels[row], cellFont, textBrush, labelRect, leftFormat);

                    // Разделитоть между колонками
                    graphics.DrawLine(gridPen, startX + col0Width, rowY, startX + col0Width, rowY + ROW_HEIGHT);

                    // Ячейки остальных колонок
                    DrawRowCells(graphics, startX, rowY, row, col0Width, colWidth, cellFont, gridPen, textBrush, centerFormat, owner, textAlpha);
                }
            }
        }

        /// <summary>
        /// Draws the three value cells of one row, either as a toggle or as a dash.
        /// </summary>
        private void DrawRowCells(Graphics graphics, float startX, float rowY, int row,
            float col0Width, float colWidth, Font cellFont, Pen gridPen, Brush textBrush, StringFormat centerFormat,
            TransformationSettings owner, int textAlpha)
        {
            // The column count is fixed at three, matching colLabels and each row of checkboxIds.
            for (int col = 0; col < 3; col++)
            {
                float cellCenterX = startX + col0Width + (col * colWidth);
                RectangleF cellRect = new RectangleF(cellCenterX, rowY, colWidth, ROW_HEIGHT);

                var checkboxId = checkboxIds[row][col];

                if (checkboxId != null)
                {
                    // Радиокнопка по центру ячейки
                    RectangleF checkboxRect = new RectangleF(
                        cellRect.X + (cellRect.Width - RADIO_SIZE) / 2,
                        cellRect.Y + (cellRect.Height - RADIO_SIZE) / 2,
                        RADIO_SIZE, RADIO_SIZE);
                    // The latest rectangle for each id replaces the earlier one. These rectangles
                    // are what RespondToMouseDown tests clicks against.
                    checkboxAreas[checkboxId] = checkboxRect;

                    // Рендер
                    var isChecked = GetCheckboxState(owner, checkboxId);
                    // The toggle fades with the same alpha as the text.
                    DrawRadioButton(graphics, checkboxRect, isChecked, textAlpha);
                }
                else
                {
                    // Прочерк
                    var dash = "—";
                    // Marks an axis that has no toggle in this row.
                    graphics.DrawString(dash, cellFont, textBrush, cellRect, centerFormat);
                }

                // Разделитоть между колонками
                if (col < 2)
                    graphics.DrawLine(gridPen, cellRect.Right, rowY, cellRect.Right, rowY + ROW_HEIGHT);
            }
        }

        /// <summary>
        /// Draws a circle with a white fill and a black outline, plus a filled center dot when the
        /// toggle is on. All parts share the zoom alpha.
        /// </summary>
        private void DrawRadioButton(Graphics graphics, RectangleF bounds, bool isChecked, int alpha)
        {
            using (var radioBack = new SolidBrush(Color.FromArgb(alpha, Color.White)))
            using (var radioBorder = new Pen(Color.FromArgb(alpha, Color.Black), 1.0f))
            using (var radioCenter = new SolidBrush(Color.FromArgb(alpha, Color.Black)))
            {
                // Круглая радиокнопка (белая)
                graphics.FillEllipse(radioBack, bounds);

                // Черная обводка
                graphics.DrawEllipse(radioBorder, bounds);

                // Если включена - черный круг внутри
                if (isChecked)
                {
                    // Меньший круг внутри
                    RectangleF innerRect = new RectangleF(
                        bounds.X + 2.5f,
                        bounds.Y + 2.5f,
                        bounds.Width - 5f,
                        bounds.Height - 5f
                    );
                    // The dot is inset 2.5 units on each side, so a 12-unit circle gets a 7-unit
                    // dot.
                    graphics.FillEllipse(radioCenter, innerRect);
                }
            }
        }

        // === СИНХРОНИЗАЦИЯ С OWNER ===

        private bool GetCheckboxState(TransformationSettings owner, string id)
        {
            // Without a typed owner, every toggle reads as off.
            if (owner == null) return false;

            // Maps each id to the owner flag of the same name. An unknown id falls to the default
            // case.
            switch (id)
            {
                case "dx": return owner.dx;
                case "dy": return owner.dy;
                case "sx": return owner.sx;
                case "sy": return owner.sy;
                case "rx": return owner.rx;
                case "ry": return owner.ry;
                case "rz": return owner.rz;
                case "kx": return owner.kx;
                case "ky": return owner.ky;
                case "mx": return owner.mx;
                case "my": return owner.my;
                case "hpx": return owner.hpx;
                case "hpy": return owner.hpy;
                case "hpz": return owner.hpz;
                // Unknown ids read as off.
                default: return false;
            }
        }

        /// <summary>
        /// Writes to the owner flag named by the id. Unknown ids are ignored.
        /// </summary>
        private void SetCheckboxState(TransformationSettings owner, string id, bool value)
        {
            // Without a typed owner, nothing is stored.
            if (owner == null) return;

            // Mirrors the cases in GetCheckboxState; an id added to one switch must also be added
            // to the other.
            switch (id)
            {
                case "dx": owner.dx = value; break;
                case "dy": owner.dy = value; break;
                case "sx": owner.sx = value; break;
                case "sy": owner.sy = value; break;
                case "rx": owner.rx = value; break;
                case "ry": owner.ry = value; break;
                case "rz": owner.rz = value; break;
                case "kx": owner.kx = value; break;
                case "ky": owner.ky = value; break;
                case "mx": owner.mx = value; break;
                case "my": owner.my = value; break;
                case "hpx": owner.hpx = value; break;
                case "hpy": owner.hpy = value; break;
                case "hpz": owner.hpz = value; break;
            }
        }

        // === ОБРАБОТКА МЫШИ ===
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Left Button
            if (e.Button != MouseButtons.Left || IsSkeletonMode(sender))
                return base.RespondToMouseDown(sender, e);

            // Клик по кнопке
            var canvasPt = e.CanvasLocation;
            // Tested against the inset button rectangle, so the 2-unit margin around it does not
            // trigger the button.
            if (buttonArea.Contains(canvasPt))
            {
                // Lets RespondToMouseUp know this press began on the button, and stops the
                // highlight from being drawn.
                mouseDown = true;

                // The undo record is taken before the owner's handler runs, so undo can restore
                // the earlier state.
                Owner.RecordUndoEvent("Conditions Button");

                if (Owner is TransformationSettings transformSettings)
                {
                    // The owner decides what the button does; these attributes only forward the
                    // click.
                    transformSettings.OnConditionsButtonClick();
                }
                // Marking the press as handled keeps the base handler from starting a drag of the
                // component.
                return GH_ObjectResponse.Handled;
            }

            // Клик по радиокнопке в таблице
            foreach (var checkbox in checkboxAreas)
            {
                // Only the first toggle that contains the point is acted on. Each toggle flips on
                // its own, so this is not a one-of-many choice.
                if (checkbox.Value.Contains(canvasPt))
                {
                    // Радиокнопка
                    if (Owner is TransformationSettings transformSettings)
                    {
                        // The undo record is taken before the flag changes, so undo brings back
                        // the previous value.
                        Owner.RecordUndoEvent($"Toggle {checkbox.Key}");
                        bool currentGetCheckboxState = GetCheckboxState(transformSettings, checkbox.Key);
                        // Reads the current value and writes its opposite, for example an on "rz"
                        // becomes off.
                        SetCheckboxState(transformSettings, checkbox.Key, !currentGetCheckboxState);
                        // Expiring the solution makes the owner recompute with the new flag.
                        Owner.ExpireSolution(true);

                        // Redraws the canvas so the toggle shows its new state at once.
                        sender.Invalidate();
                        // Captures the mouse so that the following mouse events are sent to these
                        // attributes.
                        return GH_ObjectResponse.Capture;
                    }
                }
            }

            // Clicks outside the button and the toggles keep the default behavior, such as
            // selecting or dragging.
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {

            // Clears hover when the release happens outside the button.
            if (!buttonArea.Contains(e.CanvasLocation))
            {
                mouseOver = false;
            }

            // Only a press that began on the button is finished here. It is unset, the button
            // redrawn and the mouse released.
            if (mouseDown)
            {
                mouseDown = false;
                sender.Invalidate();

                return GH_ObjectResponse.Release;
            }

            // Other releases go to the base handler.
            return base.RespondToMouseUp(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Проверяем состояние мыши только если кнопки отпущены
            if (e.Button != MouseButtons.None)
                return base.RespondToMouseMove(sender, e);

            // Mouse Hover - подсвечиваем если наведены на кнопку
            var bufMouseOver = mouseOver;
            // Hover is tested against the rounded cursor position and the inset button rectangle.
            mouseOver = buttonArea.Contains(GH_Convert.ToPoint(e.CanvasLocation));

            // Если состояние изменилось - обновляем вьюпорт
            if (mouseOver != bufMouseOver)
            {
                // Redraws only when hover changes, to avoid repainting on every move.
                sender.Invalidate();
            }

            // Если не наведены - отпускаем
            if (!mouseOver)
                return GH_ObjectResponse.Release;
            // Returns Handled while the cursor is over the button and Release otherwise.
            return GH_ObjectResponse.Handled;
        }
    }

}
