/*
 * Swaps the axis order of coordinates given as points, vectors or text, and outputs them as text
 * while previewing the results as points. SolveInstance passes each input item through
 * ExtractValues and the shared CoordinateSwapUtils helpers, then formats the swapped values with
 * round-trip precision. Two persisted menu flags control whether Z is dropped and whether failed
 * items keep empty placeholders. The preview list and its dedupe set are cleared at the start of
 * each solve and filled only from accepted items. Values above 90 in one column set a message hint
 * about the likely axis order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace StreetDataInsight
{
    public class LocationDisplaySwap : GH_Component
    {
        // Configuration flags
        private bool _removeElevation = true;
        /// <summary>
        /// When true, the output list stays index-aligned with the input: null, unparsable and
        /// rejected items become empty strings instead of disappearing.
        /// </summary>
        private bool _preserveStructure = true;

        // Preview points: swap already resolved directionally, ready to draw.
        private readonly List<Point3d> _previewPoints = new List<Point3d>();
        /// <summary>
        /// Holds the swapped strings already previewed, so repeated coordinates add only one
        /// preview point.
        /// </summary>
        private readonly HashSet<string> _seenPreviewEntries = new HashSet<string>();

        public LocationDisplaySwap()
            : base(
                "GeoMetrical | Location ↔ Display Swap", "Location ↔ Display Swap",
                "Reorders coordinates between formats (latitude, longitude) ↔ (longitude, latitude) for compatibility with calculation systems and for visualization in Rhino Viewport.",
                "StreetDataInsight", "03 | GeoMetrical")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Coordinates", "Coord",
                "Points or display strings representing coordinates.",
                GH_ParamAccess.list);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Swapped", "Swap", "Coordinates converted to the opposite representation.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Cleared first so a hint from an earlier solve does not stay when the new data
            // implies none.
            Message = null; 
            _previewPoints.Clear();
            _seenPreviewEntries.Clear();

            var inputGoos = new List<IGH_Goo>();
            // Both early returns leave the output unassigned, so an empty input gives an empty
            // result without warnings.
            if (!DA.GetDataList(0, inputGoos)) return;
            if (inputGoos.Count == 0) return;

            var output = new List<string>();
            
            // State flags for Orientation Hints
            bool hasInvalidLon = false;
            // Both flags accumulate over the whole list, so a list where both columns exceed 90
            // somewhere gets no hint.
            bool hasInvalidLat = false;

            
            foreach (var goo in inputGoos)
            {
                if (goo == null)
                {
                    if (_preserveStructure) output.Add(string.Empty);
                    continue;
                }

                string swappedString = null;

                try
                {
                    // Throws NotSupportedException for curves and lines, caught separately below
                    // so its message shows unchanged. Returns null for blank text, which yields no
                    // warning at all.
                    double[] values = ExtractValues(goo, out var rawForMessages);

                    if (values != null)
                    {
                        if (values.Length < 2)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Value ignored (fewer than 2 numeric components): '{rawForMessages}'");
                        }
                        else if (!CoordinateSwapUtils.HasPlausibleMagnitude(values))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Value ignored (magnitude exceeds any valid coordinate range, |value| > 180): '{rawForMessages}'");
                        }
                        else
                        {
                        // Track values beyond the latitude range (> 90) for the orientation hint.
                        if (Math.Abs(values[0]) > 90) hasInvalidLon = true;
                        // Example: (120, 45) sets only the first flag and gives "Hint | Lon, Lat",
                        // while (45, 120) sets only the second and gives "Hint | Lat, Lon".
                        if (Math.Abs(values[1]) > 90) hasInvalidLat = true;

                        // Math Swap (Strips Z when active).
                        double[] swappedVals = CoordinateSwapUtils.SwapXY(values, _removeElevation);

                        // Reconstruct string using round-trip double formatting
                        swappedString = string.Join(", ", swappedVals.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

                        // Skip preview points already added for the same swapped string.
                        if (_seenPreviewEntries.Add(swappedString))
                        {
                            var display = CoordinateSwapUtils.ResolvePreviewOrder(swappedVals);
                            // If the resolved preview values have only two entries, the point is
                            // placed at z = 0.
                            double z = display.Length > 2 ? display[2] : 0;
                            _previewPoints.Add(new Point3d(display[0], display[1], z));
                        }
                        }
                    }
                }
                catch (NotSupportedException ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.Message);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Could not parse coordinate: {ex.Message}");
                }

                // Structure Mode Control
                if (swappedString != null)
                {
                    output.Add(swappedString);
                }
                else if (_preserveStructure)
                {
                    output.Add(string.Empty);
                }
            }

            // With structure preserved, output length equals input length, so this error can only
            // occur when placeholders are off and nothing succeeded.
            if (output.Count == 0 && inputGoos.Count > 0 && !_preserveStructure)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid coordinates could be computed from the provided input.");
            }

            // Apply Axis Orientation Hints
            // If longitude was detected as invalid (>90) but latitude was valid (<=90)
            if (hasInvalidLon && !hasInvalidLat)
            {
                Message = "Hint | Lon, Lat";
            }
            // If latitude was detected as invalid (>90) but longitude was valid (<=90)
            else if (!hasInvalidLon && hasInvalidLat)
            {
                Message = "Hint | Lat, Lon";
            }
            // If both are valid or both are invalid, no orientation hint is implied from data
            // (Message = null set at start of SolveInstance handles clearing Message)

            DA.SetDataList(0, output);
        }

        /// <summary>
        /// Extracts the geographic values from any accepted Goo input and returns, via
        /// <paramref name="rawForMessages"/>, the representation used in runtime messages
        /// (the raw coordinate string, or a point/vector's native ToString).
        /// Curve inputs throw NotSupportedException so the caller can label them distinctly.
        /// </summary>
        private double[] ExtractValues(IGH_Goo goo, out string rawForMessages)
        {
            // Point casts are tried before vectors and strings, so any goo that converts to a
            // point is read as X, Y, Z even if it also converts to text.
            if (goo.CastTo<Point3d>(out var point))
            {
                rawForMessages = point.ToString();
                return new[] { point.X, point.Y, point.Z };
            }
            if (goo.CastTo<Vector3d>(out var vector))
            {
                rawForMessages = vector.ToString();
                return new[] { vector.X, vector.Y, vector.Z };
            }
            if (goo.CastTo<Curve>(out _) || goo.CastTo<Line>(out _))
            {
                throw new NotSupportedException("Curves and Lines are not supported as coordinate inputs; only points, vectors, or coordinate strings are accepted.");
            }

            // Falls back to the goo's display text when it does not cast to string, so numbers and
            // other types are still run through Sanitize and ParseValues.
            var rawString = goo.CastTo<string>(out var stringValue) ? stringValue : goo.ToString();
            rawForMessages = rawString;
            var sanitized = CoordinateSwapUtils.Sanitize(rawString);
            if (string.IsNullOrWhiteSpace(sanitized)) return null;

            return CoordinateSwapUtils.ParseValues(sanitized);
        }
        
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // The last two arguments enable the item and show its check mark from the current flag
            // value.
            GH_DocumentObject.Menu_AppendItem(menu, "Remove elevation (Z)",
                Menu_RemoveElevationClicked, true, _removeElevation);

            GH_DocumentObject.Menu_AppendItem(menu, "Preserve list structure (keep failed items as empty)",
                Menu_PreserveStructureClicked, true, _preserveStructure);
        }

        private void Menu_RemoveElevationClicked(object sender, EventArgs e)
        {
            // The undo record is taken before the flag flips so Undo restores the old setting, and
            // ExpireSolution recomputes with the new one.
            RecordUndoEvent("Remove elevation (Z)");
            _removeElevation = !_removeElevation;
            ExpireSolution(true);
        }

        private void Menu_PreserveStructureClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Preserve list structure");
            _preserveStructure = !_preserveStructure;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("RemoveElevation", _removeElevation);
            writer.SetBoolean("PreserveStructure", _preserveStructure);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each key is read only if present, so documents saved without these keys keep the
            // default of true.
            if (reader.ItemExists("RemoveElevation"))
                _removeElevation = reader.GetBoolean("RemoveElevation");
            if (reader.ItemExists("PreserveStructure"))
                _preserveStructure = reader.GetBoolean("PreserveStructure");
            return base.Read(reader);
        }

        public override bool IsPreviewCapable => true;

        public override BoundingBox ClippingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var p in _previewPoints) box.Union(p);
                return box;
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Points are drawn only while the component is selected, which keeps the viewport
            // clear when many swap components are present.
            if (!Attributes.Selected) return;

            foreach (var p in _previewPoints)
                args.Display.DrawPoint(p, PointStyle.Cross, Color.FromArgb(0, 0, 0), Color.FromArgb(255, 0, 0), 10, 0, 4, 0, true, true);
        }
        
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Swap;
        public override Guid ComponentGuid => new Guid("fa6cdd20-3a01-4445-a39f-894a0ea9e8f9");
    }
}
