/*
 * Computes a heading, clockwise from north, for every valid line in an input tree and draws it in
 * the viewport. SolveInstance walks each branch, passes each valid line to
 * HeadingUtils.ComputeLineHeading, and uses the result twice: its Heading goes to the output on
 * the same path, and the whole result is stored in _previewData. DrawViewportWires later reads
 * that list to draw heading and north arrows for every line. It adds the arc and a heading dot
 * only while the component is selected.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace StreetDataInsight
{
    public class HeadingAssistant : GH_Component
    {
        // Upstream data in terms of Line for visualization with Preview
        private List<HeadingUtils.LineHeadingResult> _previewData = new List<HeadingUtils.LineHeadingResult>();

        public HeadingAssistant()
         : base("StreetData | Heading Assistant", "Heading Assistant",
            "Calculates the heading angle clockwise from geographic north for a line segment.",
            "StreetDataInsight", "02 | StreetData")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddLineParameter(
                "Line",
                "Ln",
                "The line segment to be evaluated.",
                GH_ParamAccess.tree);

            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Heading",
                "Hdg",
                "The rotation angle of the line (in degrees) clockwise from geographic north.",
                GH_ParamAccess.tree);
        }

        /// <summary>
        /// The preview list is replaced before input is read, so an empty or missing tree also
        /// clears old drawings; in that case the output is not set.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clear preview data to eliminate ghost artifacts
            _previewData = new List<HeadingUtils.LineHeadingResult>();

            // Retrieve input data
            if (!DA.GetDataTree(0, out GH_Structure<GH_Line> dataInput) || dataInput.IsEmpty)
                return;

            // Calculate data and build outputs
            GH_Structure<GH_Number> headingOut = new GH_Structure<GH_Number>();

            // Input paths are reused as they are, so each heading lands on its line's original
            // branch.
            foreach (var path in dataInput.Paths)
            {
                foreach (var item in dataInput.get_Branch(path))
                {
                    if (item is GH_Line ghLine)
                    {
                        // Invalid lines and non-line items are skipped, so an output branch can be
                        // shorter than its input branch and later indices shift.
                        if (ghLine.Value.IsValid)
                        {
                            // Compute heading and get rich data struct
                            var result = HeadingUtils.ComputeLineHeading(ghLine.Value);

                            // Append to local list for viewport drawing
                            _previewData.Add(result);

                            // Append to Grasshopper output
                            headingOut.Append(new GH_Number(result.Heading), path);
                        }
                    }
                }
            }

            DA.SetDataTree(0, headingOut);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args); // Retain standard rendering features

            if (_previewData == null || _previewData.Count == 0) return;

            // Selection is checked once per redraw, not once per line.
            bool isSelected = HeadingUtils.IsComponentSelected(this);

            foreach (var res in _previewData)
            {
                // Draw Main Instance: Flat Heading Arrow (From Start)
                HeadingUtils.DrawHeadingArrow(args.Display, res.SourceLine, res.SourceLine.Length * 0.15);

                // Draw North Reference Arrow
                HeadingUtils.DrawNorthArrow(args.Display, res.NorthLine, res.NorthLine.Length * 0.15);

                // Conditional Drawing (Only if selected)
                if (isSelected)
                {
                    // Arc
                    if (res.Arc.HasValue)
                    {
                        // The arc radius is 15% of the line length, the same scale as the arrows,
                        // so arc and arrows keep their proportions on each line.
                        double arcRadius = res.SourceLine.Length * 0.15;
                        HeadingUtils.DrawHeadingArc(args.Display, res.Arc.Value, arcRadius, 0.03, true, 5e-8);
                    }

                    // Arc Dot
                    var dotLocation = HeadingUtils.ComputeArcDotPosition(
                        res.SourceLine.From, res.SourceLine.Length, res.Arc);
                    // The dot is drawn even when the result has no arc; its position comes from
                    // the line start, the line length and the optional arc.
                    HeadingUtils.DrawHeadingDot(args.Display, dotLocation, res.Heading);
                }
            }
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.HeadingAssistant;
        public override Guid ComponentGuid => new Guid("f4d92d66-91b2-4efd-b195-7ca1086c315a");
    }
}
