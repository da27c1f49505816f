/*
 * Splits matched keypoint lines between images into lines that arrive at and lines that leave
 * chosen image indices. Each Matches line is paired by position with a Relations string of the
 * form "(source, target)". The requested indices are clamped into the range of parsed image
 * indices. Each index then gets one output branch of lines whose target equals it (InBounds) and
 * one of lines whose source equals it (OutBounds). Flat copies of both sets are kept in fields so
 * the viewport preview can draw them after the solution ends.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreetDataInsight
{
    public class RelationsFilter : GH_Component
    {
        /// <summary>
        /// Flat lists of every in and out line from the last solution, across all branches, read by
        /// DrawViewportMeshes. Each early exit clears them so the preview never shows lines from an
        /// earlier run.
        /// </summary>
        private List<Line> _inBounds = new();
        private List<Line> _outBounds = new();

        public RelationsFilter()
          : base(
              name: "Imaging | Relations Filter",
              nickname: "Relations Filter",
              description: "Searches, selects, and classifies lines between images based on relations and a given index.",
              category: "StreetDataInsight",
              subCategory: "07 | Imaging")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("Matches", "Matches", "A list of lines representing all matched keypoints between related images.", GH_ParamAccess.list);
            pManager.AddTextParameter("Relations", "Rel", "Tuples (Source, Target) indicating the image indices for each match line.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Index", "Index", "Bound index (or list of indices) to filter lines.", GH_ParamAccess.list);

            // All inputs are optional so an unconnected component shows a waiting message instead
            // of an input error.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddLineParameter("InBounds", "In", "A list of lines that arrive at the current bound(s).", GH_ParamAccess.tree);
            pManager.AddLineParameter("OutBounds", "Out", "A list of lines that depart from the current bound(s).", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputLines = new List<Line>();
            var inputRelations = new List<string>();
            var inputIndices = new List<int>();

            var inBoundsTree = new DataTree<Line>();
            var outBoundsTree = new DataTree<Line>();

            // Get inputs
            if (!DA.GetDataList(0, inputLines) || inputLines.Count == 0)
            {
                // Each early exit still writes empty trees, so downstream components receive no
                // data rather than keeping old values.
                Message = "Waiting for Matches";
                _inBounds.Clear();
                _outBounds.Clear();
                DA.SetDataTree(0, inBoundsTree);
                DA.SetDataTree(1, outBoundsTree);
                return;
            }
            if (!DA.GetDataList(1, inputRelations) || inputRelations.Count == 0)
            {
                Message = "Waiting for Relations";
                _inBounds.Clear();
                _outBounds.Clear();
                DA.SetDataTree(0, inBoundsTree);
                DA.SetDataTree(1, outBoundsTree);
                return;
            }
            // Index may be left unset; an empty list falls back to 0, which the clamp below then
            // moves into the valid range.
            DA.GetDataList(2, inputIndices);
            if (inputIndices.Count == 0)
            {
                inputIndices.Add(0);
            }

            // Parse relations
            var pairs = new List<Tuple<int, int>>();
            // Matches the first "(digits, digits)" anywhere in the string, e.g. "(3, 7)" gives
            // source 3 and target 7. Negative numbers and other formats do not match.
            var pairRegex = new System.Text.RegularExpressions.Regex(@"\((\d+),\s*(\d+)\)");
            foreach (var item in inputRelations)
            {
                var match = pairRegex.Match(item ?? string.Empty);
                if (match.Success)
                {
                    int source = int.Parse(match.Groups[1].Value);
                    int target = int.Parse(match.Groups[2].Value);
                    pairs.Add(Tuple.Create(source, target));
                }
                else
                {
                    // A relation that does not parse still takes a slot, so positions stay aligned
                    // with the Matches list. Clamped indices are never negative, so -1 never
                    // selects a line.
                    pairs.Add(Tuple.Create(-1, -1)); // Invalid
                }
            }

            // Stops when no Relations entry parsed.
            if (pairs.Count == 0 || pairs.All(r => r.Item1 == -1 && r.Item2 == -1))
            {
                Message = "Invalid Relations format";
                _inBounds.Clear();
                _outBounds.Clear();
                DA.SetDataTree(0, inBoundsTree);
                DA.SetDataTree(1, outBoundsTree);
                return;
            }

            // Build valid bounds
            var validBounds = new HashSet<int>();
            foreach (var pair in pairs)
            {
                if (pair.Item1 >= 0 && pair.Item2 >= 0)
                {
                    validBounds.Add(pair.Item1);
                    validBounds.Add(pair.Item2);
                }
            }
            if (validBounds.Count == 0)
            {
                Message = "No valid Relations";
                _inBounds.Clear();
                _outBounds.Clear();
                DA.SetDataTree(0, inBoundsTree);
                DA.SetDataTree(1, outBoundsTree);
                return;
            }

            int minBound = validBounds.Min();
            int maxBound = validBounds.Max();

            // Adjust indices into valid range
            for (int i = 0; i < inputIndices.Count; i++)
            {
                // Clamps to the span of indices seen, not to the indices themselves. With bounds
                // {2, 5, 9}, an index of 12 becomes 9 and 0 becomes 2, while 4 stays 4 and yields
                // empty branches.
                inputIndices[i] = Math.Max(Math.Min(inputIndices[i], maxBound), minBound);
            }

            var inBounds = new DataTree<Line>();
            var outBounds = new DataTree<Line>();

            _inBounds.Clear();
            _outBounds.Clear();

            int totalMatches = 0;

            // Process by bound
            for (int brIterator = 0; brIterator < inputIndices.Count; brIterator++)
            {
                var idx = inputIndices[brIterator];
                // One branch per requested index, in input order; a repeated index produces a
                // repeated branch.
                var path = new GH_Path(brIterator);

                // InBounds
                var tempIn = new List<Line>();
                // Lines and relations are matched by position, and the loop stops at the shorter
                // list, so extra entries in either list are ignored.
                for (int pairIndex = 0; pairIndex < pairs.Count && pairIndex < inputLines.Count; pairIndex++)
                {
                    if (pairs[pairIndex].Item2 == idx)
                        tempIn.Add(inputLines[pairIndex]);
                }
                // EnsurePath keeps an empty branch when nothing matches, so each output has as
                // many branches as there are indices.
                inBounds.EnsurePath(path);
                inBounds.AddRange(tempIn, path);
                _inBounds.AddRange(tempIn);
                // totalMatches adds in and out counts over all branches. A line whose relation is
                // (n, n) is counted twice for index n, and repeated indices count their lines
                // again.
                totalMatches += tempIn.Count;

                // OutBounds
                var tempOut = new List<Line>();
                for (int pairIndex = 0; pairIndex < pairs.Count && pairIndex < inputLines.Count; pairIndex++)
                {
                    if (pairs[pairIndex].Item1 == idx)
                        tempOut.Add(inputLines[pairIndex]);
                }
                outBounds.EnsurePath(path);
                outBounds.AddRange(tempOut, path);
                _outBounds.AddRange(tempOut);
                totalMatches += tempOut.Count;
            }

            // Build message
            if (inputIndices.Count == 1)
            {
                // The message shows the clamped indices, which can differ from what was entered.
                Message = $"Bound | {inputIndices[0]}\nMatches | {totalMatches}";
            }
            else
            {
                Message = $"Bounds | {string.Join(", ", inputIndices)}\nMatches | {totalMatches}";
            }

            DA.SetDataTree(0, inBounds);
            DA.SetDataTree(1, outBounds);
        }

        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Left empty; all line and point drawing happens in DrawViewportMeshes.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args) { }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            var inGradient = new Rhino.Display.ColorStop[] {
                new Rhino.Display.ColorStop(System.Drawing.Color.Yellow, 0.0),
                new Rhino.Display.ColorStop(System.Drawing.Color.Green, 1.0)
            };
            var outGradient = new Rhino.Display.ColorStop[] {
                new Rhino.Display.ColorStop(System.Drawing.Color.Blue, 0.0),
                new Rhino.Display.ColorStop(System.Drawing.Color.Cyan, 1.0)
            };

            // Inbound lines are drawn as a yellow-to-green gradient running from From to To, with
            // black dots at both ends.
            foreach (var ip in _inBounds)
            {
                args.Display.DrawGradientLines(
                    new[] { ip },
                    3f,
                    inGradient,
                    ip.From,
                    ip.To,
                    true,
                    1f
                );
                args.Display.DrawPoint(ip.From, Rhino.Display.PointStyle.RoundActivePoint, 3, System.Drawing.Color.Black);
                args.Display.DrawPoint(ip.To, Rhino.Display.PointStyle.RoundActivePoint, 3, System.Drawing.Color.Black);
            }

            // Outbound lines use a blue-to-cyan gradient so they stay distinct from inbound ones.
            foreach (var op in _outBounds)
            {
                args.Display.DrawGradientLines(
                    new[] { op },
                    3f,
                    outGradient,
                    op.From,
                    op.To,
                    true,
                    1f
                );
                args.Display.DrawPoint(op.From, Rhino.Display.PointStyle.RoundActivePoint, 3, System.Drawing.Color.Black);
                args.Display.DrawPoint(op.To, Rhino.Display.PointStyle.RoundActivePoint, 3, System.Drawing.Color.Black);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.RelationsFilter;
        public override Guid ComponentGuid => new Guid("9e7d7d56-84cc-4863-9d54-78d8d1611153");
    }
}
