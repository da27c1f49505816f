using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using OpenCvSharp;
using Grasshopper;
using Grasshopper.Kernel.Attributes;
using Point3d = Rhino.Geometry.Point3d;

namespace StreetDataInsight
{
    /// <summary>
    /// GridBuilder component: creates a grid of rectangles and positions based on input images' dimensions
    /// </summary>
    public class GridBuilder : GH_Component
    {
        // Internal data for positions, rectangles, and image sizes.
        private List<Point3d> positions = new List<Point3d>();
        /// <summary>
        /// Kept as fields between solves so DrawViewportMeshes can number the last solve's
        /// rectangles.
        /// </summary>
        private List<Rectangle3d> rectangles = new List<Rectangle3d>();
        private List<Tuple<int, int>> dimensions = new List<Tuple<int, int>>();

        /// <summary>
        /// Fill order pattern of the grid; the constructor assigns the default pattern [0,1,2,3].
        /// </summary>
        public List<int> LockPattern { get; set; } = new List<int>();

        public GridBuilder() : base(
            "Utilities | Image Grid Builder",
            "Image Grid Builder",
            "Builds a grid from the bounds of a set of images.",
            "StreetDataInsight",
            "10 | Utilities")
        {
            // The default order is 0,1,2,3. Read restores it when a file has no saved pattern.
            LockPattern = new List<int> { 0, 1, 2, 3 };
        }

        /// <summary>
        /// Define input parameters for the component
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Image", "Img", "Image file paths.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "Pln", "Base plane for the first rectangle and orientation of the grid.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddIntegerParameter("Columns", "Cols", "Number of columns in the grid.", GH_ParamAccess.item, 3);
            pManager.AddNumberParameter("CellGapX", "CGX", "Horizontal spacing between columns (use negative values for overlap).", GH_ParamAccess.list);
            pManager.AddNumberParameter("CellGapY", "CGY", "Vertical spacing between rows (use negative values for overlap).", GH_ParamAccess.list);

            pManager[0].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        /// <summary>
        /// Define output parameters for the component
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddRectangleParameter("Bounds", "Bnd", "Rectangles representing the bounds of each image.", GH_ParamAccess.list);
            pManager.AddPointParameter("Positions", "Pos", "Positions (x, y) of each rectangle.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dimensions", "Dim", "Image dimensions [width, height].", GH_ParamAccess.list);
        }

        /// <summary>
        /// Main function that executes when the component is solved
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> imagePaths = new List<string>();
            Plane basePlane = Plane.WorldXY;
            int cols = 3;
            List<double> gapX = new List<double>();
            List<double> gapY = new List<double>();

            DA.GetDataList(0, imagePaths);
            DA.GetData(1, ref basePlane);
            DA.GetData(2, ref cols);

            // Zero or negative column counts fall back to 3. This keeps the ceiling division and
            // the modulo operations below from dividing by zero.
            if (cols < 1)
                cols = 3;

            // GetDataList returns false when nothing is connected. The empty list then normalizes
            // to zero gaps.
            if (!DA.GetDataList(3, gapX))
                gapX = new List<double>();

            if (!DA.GetDataList(4, gapY))
                gapY = new List<double>();
            

            // The fields are cleared too, so the preview stops numbering rectangles from an
            // earlier solve.
            if (imagePaths == null || imagePaths.Count == 0)
            {
                Message = "Waiting for Images";
                rectangles.Clear();
                positions.Clear();
                dimensions.Clear();
                DA.SetDataList(0, new List<Rectangle3d>());
                DA.SetDataList(1, new List<Point3d>());
                DA.SetDataTree(2, new Grasshopper.DataTree<Grasshopper.Kernel.Types.GH_Number>());
                return;
            }

            dimensions.Clear();
            var imageSizes = new List<Tuple<int, int>>();
            foreach (string path in imagePaths)
            {
                if (!System.IO.File.Exists(path))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Archivo no encontrado: {path}");
                    // A (0,0) placeholder keeps imageSizes aligned index-for-index with
                    // imagePaths.
                    imageSizes.Add(new Tuple<int, int>(0, 0));  // Placeholder for failed loads
                    continue;
                }

                try
                {
                    // The image is decoded only to read its size, and the Mat is disposed on every
                    // path, including the continue below.
                    using (var mat = OpenCvSharp.Cv2.ImRead(path, OpenCvSharp.ImreadModes.Unchanged))
                    {
                        if (mat.Empty())
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No se pudo leer la imagen: {path}");
                            imageSizes.Add(new Tuple<int, int>(0, 0));  // Placeholder for failed loads
                            continue;
                        }
                        imageSizes.Add(new Tuple<int, int>(mat.Width, mat.Height));
                    }
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error al procesar {path}: {ex.Message}");
                    imageSizes.Add(new Tuple<int, int>(0, 0));  // Placeholder for failed loads
                }
            }

            int numImgs = imageSizes.Count;
            // Ceiling division: 7 images in 3 columns give 3 rows.
            int numRows = (numImgs + cols - 1) / cols;  // ceil division
            Message = $"{numImgs} Imgs | {cols} Cols";

            var cellOrder = GetCellOrder(numRows, cols, this.LockPattern, numImgs);
            // Gap lists are stretched or cut to one entry per column and per row, so the offset
            // loops can index them directly.
            gapX = NormalizeList(gapX, cols);
            gapY = NormalizeList(gapY, numRows);

            rectangles.Clear();
            positions.Clear();
            dimensions.Clear();
            List<List<double>> outputDimensions = new List<List<double>>();

            // First, calculate the positions for all grid cells
            // This creates a complete grid regardless of image size
            int[] maxColWidths = new int[cols];
            int[] maxRowHeights = new int[numRows];

            // First pass: determine maximum dimensions for each column and row
            for (int i = 0; i < numImgs; i++)
            {
                // When the order list is short, the row-major cell is used, the same rule as the
                // fallback in the second pass.
                int row = i < cellOrder.Count ? cellOrder[i].Item1 : i / cols;
                int col = i < cellOrder.Count ? cellOrder[i].Item2 : i % cols;
                
                // Each column is as wide as its widest image and each row as tall as its tallest.
                // Zero-size placeholders add nothing.
                maxColWidths[col] = Math.Max(maxColWidths[col], imageSizes[i].Item1);
                maxRowHeights[row] = Math.Max(maxRowHeights[row], imageSizes[i].Item2);
            }
            
            // Create grid cell positions regardless of image placement
            var gridCellPositions = new Dictionary<Tuple<int, int>, Point3d>();
            
            // Calculate positions for all grid cells using max dimensions
            for (int row = 0; row < numRows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // Calculate x position based on column
                    double offsetX = 0.0;
                    // The offset accumulates the widths and gaps of all earlier columns. Widths
                    // 100 and 200 with gap 10 put column 2 at 320.
                    for (int c = 0; c < col; c++)
                    {
                        offsetX += (maxColWidths[c] + gapX[c]);
                    }
                    
                    // Calculate y position based on row
                    double offsetY = 0.0;
                    // Rows advance along the plane's +Y axis, so row 0 sits at the origin.
                    for (int r = 0; r < row; r++)
                    {
                        offsetY += (maxRowHeights[r] + gapY[r]);
                    }
                    
                    Point3d pos = basePlane.Origin + basePlane.XAxis * offsetX + basePlane.YAxis * offsetY;
                    gridCellPositions[new Tuple<int, int>(row, col)] = pos;
                }
            }
            
            // Second pass: assign images to grid positions
            for (int i = 0; i < numImgs; i++)
            {
                if (i >= cellOrder.Count)
                {
                    // Position not found in cellOrder (probably pattern mismatch)
                    // Assign using default pattern
                    int defaultRow = i / cols;
                    int defaultCol = i % cols;
                    Tuple<int, int> defaultCell = new Tuple<int, int>(defaultRow, defaultCol);
                    
                    if (gridCellPositions.ContainsKey(defaultCell))
                    {
                        Point3d pos = gridCellPositions[defaultCell];
                        int w = imageSizes[i].Item1;
                        int h = imageSizes[i].Item2;
                        
                        // The rectangle's corner sits at the cell position and spans image pixels
                        // as model units, so one pixel maps to one unit.
                        Plane p = new Plane(pos, basePlane.XAxis, basePlane.YAxis);
                        Rectangle3d rect = new Rectangle3d(p, w, h);
                        
                        positions.Add(pos);
                        rectangles.Add(rect);
                        dimensions.Add(imageSizes[i]);
                        outputDimensions.Add(new List<double> { imageSizes[i].Item1, imageSizes[i].Item2 });
                        
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                            $"Image {i} assigned to fallback position [{defaultRow},{defaultCol}]");
                    }
                    continue;
                }

                Tuple<int, int> cell = cellOrder[i];
                int cellRow = cell.Item1;
                int cellCol = cell.Item2;

                if (!gridCellPositions.ContainsKey(cell))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Position not found for cell [{cellRow},{cellCol}]");
                    // A skipped image leaves the outputs shorter than the input list, and later
                    // indices shift.
                    continue;
                }

                int imgWidth = imageSizes[i].Item1;
                int imgHeight = imageSizes[i].Item2;

                Point3d position = gridCellPositions[cell];
                Plane plane = new Plane(position, basePlane.XAxis, basePlane.YAxis);
                Rectangle3d rectBound = new Rectangle3d(plane, imgWidth, imgHeight);

                positions.Add(position);
                rectangles.Add(rectBound);
                dimensions.Add(imageSizes[i]);
                outputDimensions.Add(new List<double> { imageSizes[i].Item1, imageSizes[i].Item2 });
            }

            DA.SetDataList(0, rectangles);
            DA.SetDataList(1, positions);
            // One branch {i} per placed image, each holding [width, height].
            DA.SetDataTree(2, ConvertToDataTree(outputDimensions));
        }

        /// <summary>
        /// Calculates the order of grid cells based on a 4-digit pattern.
        /// </summary>
        private List<Tuple<int, int>> GetCellOrder(int numRows, int cols, List<int> pattern, int totalImgs)
        {
            // Default pattern if none provided or invalid
            if (pattern == null || pattern.Count != 4)
            {
                // Default to left-to-right, top-to-bottom
                List<Tuple<int, int>> defaultOrder = new List<Tuple<int, int>>();
                // Row-major order cut at totalImgs: 5 images in 3 columns give
                // (0,0),(0,1),(0,2),(1,0),(1,1).
                for (int row = 0; row < numRows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        // Skip cells beyond the total image count
                        if (row * cols + col < totalImgs)
                            defaultOrder.Add(new Tuple<int, int>(row, col));
                    }
                }
                return defaultOrder;
            }

            // Extract pattern digits
            int p1 = pattern[0];
            int p2 = pattern[1];
            int p3 = pattern[2];
            int p4 = pattern[3];

            // Convert to row/col positions
            Func<int, Tuple<int, int>> idToRC = (id) => 
                new Tuple<int, int>(1 - (id / 2), id % 2);

            // The ids map into a 2×2 block as row = 1 − id/2 and col = id%2: 0→(1,0), 1→(1,1),
            // 2→(0,0), 3→(0,1).
            var pos1 = idToRC(p1);
            var pos2 = idToRC(p2);
            var pos3 = idToRC(p3);
            var pos4 = idToRC(p4);

            // Determine movement directions
            int dRowDir = pos2.Item1 - pos1.Item1;
            int dColDir = pos2.Item2 - pos1.Item2;
            int dRowSnake = pos3.Item1 - pos1.Item1;
            int dColSnake = pos3.Item2 - pos1.Item2;

            // Sign helper
            Func<int, int> sign = (v) => v == 0 ? 0 : (v > 0 ? 1 : -1);

            // Reduced to -1, 0 or 1 so each acts as a one-cell step. pos1→pos2 is the step inside
            // a line and pos1→pos3 the step to the next line. The pattern is linear when pos3→pos4
            // repeats pos1→pos2, and a snake otherwise; [0,1,3,2] is a snake.
            dRowDir = sign(dRowDir);
            dColDir = sign(dColDir);
            dRowSnake = sign(dRowSnake);
            dColSnake = sign(dColSnake);

            // Check if pattern is linear or snake
            bool isLinear = dRowDir == sign(pos4.Item1 - pos3.Item1) && 
                            dColDir == sign(pos4.Item2 - pos3.Item2);

            // Find starting position
            int startRow = 0;
            int startCol = 0;
            
            // For [0,1,2,3] the column step is +1 and the line step is -1. Filling starts at row
            // numRows-1, column 0. With 7 images in 3 columns, rows 2 and 1 get three each and row
            // 0 gets one, at column 0.
            if (dRowDir != 0)
            {
                // Main direction is row-wise, so start col is determined by dRowSnake and dColSnake
                startRow = dRowDir > 0 ? 0 : numRows - 1;
                startCol = dColSnake > 0 ? 0 : cols - 1;
            }
            else
            {
                // Main direction is column-wise, so start row is determined by dRowSnake and dColSnake
                startRow = dRowSnake > 0 ? 0 : numRows - 1;
                startCol = dColDir > 0 ? 0 : cols - 1;
            }

            List<Tuple<int, int>> cellOrder = new List<Tuple<int, int>>();

            // Adjust algorithm based on pattern
            if (dRowDir != 0)
            {
                // Row-wise primary direction
                for (int c = 0; c < cols; c++)
                {
                    int colVal = startCol + (dColSnake * c);
            
                    if (colVal < 0 || colVal >= cols)
                        continue;
                        
                    // Calculate rows per column based on even distribution
                    int rowsPerCol = totalImgs / cols;
                    // Images are spread over columns by iteration count c, not by colVal, and the
                    // first visited columns take the remainder. Seven images in 3 columns give 3,
                    // 2 and 2.
                    int remainingRows = totalImgs % cols;
            
                    // Determine how many rows to place in this column
                    int currentColSize = rowsPerCol + (c < remainingRows ? 1 : 0);
            
                    for (int r = 0; r < currentColSize; r++)
                    {
                        int rowVal;
                        
                        if (isLinear)
                        {
                            // Linear pattern - start from the top-left and move down by columns
                            rowVal = startRow + (dRowDir * r);
                        }
                        else
                        {
                            // Snake pattern - alternate between top-to-bottom and bottom-to-top for each column
                            if (c % 2 == 0)
                            {
                                // Even columns: start from the defined startRow and move toward dRowDir
                                rowVal = startRow + (dRowDir * r);
                            }
                            else
                            {
                                // Odd columns: start from the opposite extreme (bottom instead of top)
                                rowVal = startRow + (dRowDir * (currentColSize - 1)) - (dRowDir * r);
                            }
                        }

                        // Cells off the grid are dropped here; the fill step below makes up the
                        // count.
                        if (rowVal >= 0 && rowVal < numRows)
                            cellOrder.Add(new Tuple<int, int>(rowVal, colVal));
                    }
                }
            }
            else
            {
                // Column-wise primary direction
                for (int r = 0; r < numRows; r++)
                {
                    int rowVal = startRow + (dRowSnake * r);

                    if (rowVal < 0 || rowVal >= numRows)
                        continue;

                    // Calculate total cells that should be in this row
                    // For even distribution, we need to account for the last row possibly having fewer items
                    int rowSize = Math.Min(cols, totalImgs - r * cols);
                    // The row size also uses the iteration count r, so the last visited row takes
                    // the shortfall. The loop stops once images run out.
                    if (rowSize <= 0) break;

                    for (int c = 0; c < rowSize; c++)
                    {
                        int colVal;
                        
                        if (isLinear)
                        {
                            // Linear pattern - start from the top-left and move right by rows
                            colVal = startCol + (dColDir * c);
                        }
                        else
                        {
                            // Snake pattern - alternate between left-to-right and right-to-left for each row
                            if (r % 2 == 0)
                            {
                                // Even rows: start from the defined startCol and move toward dColDir
                                colVal = startCol + (dColDir * c);
                            }
                            else
                            {
                                // Odd rows: start from the opposite extreme (right instead of left)
                                colVal = startCol + (dColDir * (rowSize - 1)) - (dColDir * c);
                            }
                        }

                        if (colVal >= 0 && colVal < cols)
                            cellOrder.Add(new Tuple<int, int>(rowVal, colVal));
                    }
                }
            }

            // Handle any remaining cells for completeness
            if (cellOrder.Count > totalImgs)
            {
                // If we somehow got more cells than images, trim the list
                cellOrder = cellOrder.Take(totalImgs).ToList();
            }
            else if (cellOrder.Count < totalImgs)
            {
                // If we don't have enough cells, fill in missing combinations
                for (int i = cellOrder.Count; i < totalImgs; i++)
                {
                    // Create a default position
                    int nextRow = i / cols;
                    // A missing entry takes the row-major cell of its own index: in 3 columns,
                    // entry 5 gets (1,2).
                    int nextCol = i % cols;
                    
                    if (nextRow < numRows && nextCol < cols)
                        cellOrder.Add(new Tuple<int, int>(nextRow, nextCol));
                }
            }

            return cellOrder;
        }

        /// <summary>
        /// Normalize a list of gap values to a given length
        /// </summary>
        private List<double> NormalizeList(List<double> list, int length)
        {
            // Empty gives zeros, one value repeats, a short list pads with its last value, and a
            // long list is cut. [5, 10] at length 4 gives 5, 10, 10, 10.
            if (list == null || list.Count == 0)
            {
                return Enumerable.Repeat(0.0, length).ToList();
            }
            else if (list.Count == 1)
            {
                return Enumerable.Repeat(list[0], length).ToList();
            }
            else if (list.Count < length)
            {
                var extended = new List<double>(list);
                double last = list[list.Count - 1];

                for (int i = list.Count; i < length; i++)
                {
                    extended.Add(last);
                }

                return extended;
            }

            return list.GetRange(0, length);
        }

        /// <summary>
        /// Convert a list of lists to a Grasshopper data tree
        /// </summary>
        private DataTree<Grasshopper.Kernel.Types.GH_Number> ConvertToDataTree(List<List<double>> listOfLists)
        {
            DataTree<Grasshopper.Kernel.Types.GH_Number> tree = new DataTree<Grasshopper.Kernel.Types.GH_Number>();

            for (int i = 0; i < listOfLists.Count; i++)
            {
                Grasshopper.Kernel.Data.GH_Path path = new Grasshopper.Kernel.Data.GH_Path(i);

                foreach (var value in listOfLists[i])
                {
                    tree.Add(new Grasshopper.Kernel.Types.GH_Number(value), path);
                }
            }

            return tree;
        }

        public override void CreateAttributes()
        {
            m_attributes = new GridBuilderAttributes(this);
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => StreetDataInsight.Properties.Resources.Grid_Photos;
        public override Guid ComponentGuid => new Guid("75F28922-6CA8-498F-8A07-7B4811FB27F4");

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            bool b = base.Write(writer);
            // An empty pattern is not saved, so reading the file restores the default 0,1,2,3.
            if (LockPattern != null && LockPattern.Count > 0)
            {
                // Save the number of pattern values, then each one
                writer.SetInt32("PatternCount", LockPattern.Count);
                for (int i = 0; i < LockPattern.Count; i++)
                {
                    writer.SetInt32("Pattern", i, LockPattern[i]);
                }
            }
            return b;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool b = base.Read(reader);
            // If we have saved pattern values, load them. Otherwise, set default.
            if (reader.ItemExists("PatternCount"))
            {
                int count = reader.GetInt32("PatternCount");
                LockPattern = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    // Missing indices are skipped, so the list can end up shorter than
                    // PatternCount. A length other than four makes GetCellOrder fall back to
                    // row-major.
                    if (reader.ItemExists("Pattern", i))
                    {
                        LockPattern.Add(reader.GetInt32("Pattern", i));
                    }
                }
            }
            else
            {
                // Fallback to default pattern
                LockPattern = new List<int> { 0, 1, 2, 3 };
            }
            return b;
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.DrawViewportMeshes(args);

            // Only draw order numbers if the component is selected
            if (OnPingDocument()?.SelectedObjects().Any(obj => obj.InstanceGuid == this.InstanceGuid) == true)
            {
                // Dots number rectangles from zero in output order, which is the placement order.
                for (int i = 0; i < rectangles.Count; i++)
                {
                    var plane = rectangles[i].Plane;
                    Point3d centerPoint = rectangles[i].Center + plane.ZAxis * 0.001;
                    var textDot = new TextDot(i.ToString(), centerPoint);
                    args.Display.DrawDot(textDot,
                                          System.Drawing.Color.Black,
                                          System.Drawing.Color.White,
                                          System.Drawing.Color.Black);
                }
            }
        }
    }
}
