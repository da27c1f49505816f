using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using static StreetDataInsight.HeadingUtils;

namespace StreetDataInsight
{
  /// <summary>
  /// Calculates clockwise headings from north for the streets diverging at intersection points.
  /// </summary>
  public class Diverging_Crossroads : GH_Component
  {
    private List<NodePreview> _previewData = new List<NodePreview>();

    /// <summary>
    /// Each implementation of GH_Component must provide a public 
    /// constructor without any arguments.
    /// Category represents the Tab in which the component will appear, 
    /// Subcategory the panel. If you use non-existing tab or panel names, 
    /// new tabs/panels will automatically be created.
    /// </summary>
    public Diverging_Crossroads()
      : base("StreetData | Diverging Crossroads", "Diverging Crossroads", "Calculates clockwise rotation angles from geographic north at diverging intersections between a list of street curves and a specific point.", "StreetDataInsight", "02 | StreetData")
    {
    }

    /// <summary>
    /// Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddCurveParameter("Street Polylines", "StPoly", "Curves to evaluate.", GH_ParamAccess.tree);
      pManager.AddPointParameter("Point", "Pt", "Intersection point.", GH_ParamAccess.list);
      pManager[0].Optional = true;
      pManager[1].Optional = true;
    }

    /// <summary>
    /// Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddPointParameter("Mid Points", "MidPts", "Midpoints of the diverging line segments.", GH_ParamAccess.tree);
      pManager.AddNumberParameter("Headings", "Hdg", "Clockwise rotation angles toward the divergence point (degrees).", GH_ParamAccess.tree);
      pManager.AddLineParameter("Lines", "Ln", "Diverging line segments.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // Initialize preview data
      _previewData = new List<NodePreview>();

      // Get input data
      GH_Structure<GH_Curve> allCurves;
      if (!DA.GetDataTree(0, out allCurves) || allCurves.IsEmpty)
        return;

      List<Point3d> pts = new List<Point3d>();
      if (!DA.GetDataList(1, pts) || pts.Count == 0)
        return;

      // Find node
      Point3d origin = Point3d.Origin;
      double precisionFactor = 1000.0;
      int baseDecimals = 3;
      var scaledCurves = new List<Curve>();

      // 1) Flatten & prepare all input curves
      foreach (var branch in allCurves.Paths)
        foreach (var obj in allCurves.get_Branch(branch))
          if (obj is GH_Curve gc && gc.Value != null && gc.Value.IsValid)
            scaledCurves.Add(GeoUtils.ScaleProgressive(gc.Value, origin, precisionFactor, baseDecimals));

      if (scaledCurves.Count == 0)
        return;

      // 2) Build spatial index
      var allVertices = NodeFinder.BuildVertexCloud(scaledCurves);

      double absoluteTol = DocumentTolerance();
      double refTol = 5.0 * absoluteTol;

      // Output structures
      var pointTree = new GH_Structure<GH_Point>();
      var numberTree = new GH_Structure<GH_Number>();
      var lineTree = new GH_Structure<GH_Line>();

      // 3) Process each input point from the list
      for (int i = 0; i < pts.Count; i++)
      {
        var scaledPt = pts[i];

        var nodeResult = NodeFinder.FindNode(
            scaledPt, allVertices, scaledCurves, origin, absoluteTol,
            refTol, precisionFactor, baseDecimals, 0.03);

        if (!nodeResult.HasValue)
          continue;

        var nodePoint = nodeResult.Value.NodePoint;
        double refLength = nodeResult.Value.ReferenceLength;
        if (refLength <= 0)
          continue;

        // North line creation using simple direction vector
        var northLine = HeadingUtils.LineSDL(nodePoint, Vector3d.YAxis, refLength);

        // Calculate headings for spoke targets using HeadingUtils
        var spokes = new List<LineHeadingResult>();
        foreach (var t in nodeResult.Value.SpokeTargets)
        {
          var dir = t - nodePoint;
          if (!dir.IsValid || dir.IsZero)
            continue;

          var finalSocketLine = HeadingUtils.LineSDL(nodePoint, dir, refLength);
          var clockwiseHeading = HeadingUtils.ClockwiseFromNorth(nodePoint, t);

          spokes.Add(new LineHeadingResult
          {
            SourceLine = finalSocketLine,
            NorthLine = northLine,
            Heading = clockwiseHeading
          });
        }

        if (spokes.Count == 0)
          continue;

        spokes = spokes.OrderBy(s => s.Heading).ToList();
        var branchPath = new GH_Path(i);

        // Add spokes to output trees
        foreach (var spk in spokes)
        {
          pointTree.Append(new GH_Point(spk.SourceLine.PointAt(0.5)), branchPath);
          numberTree.Append(new GH_Number(spk.Heading), branchPath);
          lineTree.Append(new GH_Line(spk.SourceLine), branchPath);
        }

        // Create preview data with draw order arcs
        var preview = new NodePreview
        {
          NorthLine = northLine,
          Spokes = spokes
        };

        int count = spokes.Count;
        for (int k = 0; k < count; k++)
        {
          // Iterate in reverse order (largest to smallest heading) to match order arc drawing
          var spk = spokes[count - 1 - k];
          double t = (double)(k + 1) / (count + 1);    // Same t logic as order arc drawing

          Arc? drawArc = null;
          if ((int)spk.Heading != 0)
          {
            var pA = northLine.PointAt(t);
            var pB = spk.SourceLine.PointAt(t);
            drawArc = HeadingUtils.ArcSED(pA, pB, Vector3d.XAxis);
          }

          preview.DrawOrderArcs.Add(drawArc);
        }

        _previewData.Add(preview);
      }

      // Set output data
      DA.SetDataTree(0, pointTree);
      DA.SetDataTree(1, numberTree);
      DA.SetDataTree(2, lineTree);
    }

    private class NodePreview
    {
      public Line NorthLine;
      public List<LineHeadingResult> Spokes = new List<LineHeadingResult>();
      public List<Arc?> DrawOrderArcs = new List<Arc?>();
    }

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
      base.DrawViewportWires(args);

      if (_previewData == null || _previewData.Count == 0)
        return;

      bool sel = IsComponentSelected(this);

      foreach (var preview in _previewData)
      {
        // Draw heading arrows
        foreach (var spk in preview.Spokes)
        {
          if (spk.SourceLine.Length > 0)
          {
            double arrowSize = spk.SourceLine.Length * 0.15 / 3.0;
            DrawHeadingArrow(args.Display, spk.SourceLine, arrowSize);
          }
        }

        // Draw north arrow
        if (preview.NorthLine.Length > 0)
        {
          double arrowSize = preview.NorthLine.Length * 0.15 / 3.0;
          DrawNorthArrow(args.Display, preview.NorthLine, arrowSize);
        }
      }

      if (!sel) return;

      // Find reference length from first non-null arc
      double? lenRef = null;
      foreach (var preview in _previewData)
      {
        foreach (var arc in preview.DrawOrderArcs)
        {
          if (arc.HasValue)
          {
            lenRef = ((Curve)arc.Value.ToNurbsCurve()).GetLength();
            break;
          }
        }
        if (lenRef.HasValue)
          break;
      }

      if (!lenRef.HasValue)
        return;

      double baseR = lenRef.Value * 0.15 * 1.9;
      double gap = baseR * 0.001;

      // Draw heading arcs and dots
      foreach (var preview in _previewData)
      {
        var dotHeadings = preview.Spokes.Select(s => s.Heading).Reverse().ToList();

        // Draw heading arcs and dots in order
        for (int k = 0; k < preview.DrawOrderArcs.Count; k++)
        {
          var arc = preview.DrawOrderArcs[k];
          if (arc.HasValue)
          {
            HeadingUtils.DrawHeadingArc(args.Display, arc.Value, baseR, 0.03, true, gap);

            // Draw dot at midpoint of arc with corresponding heading
            var dotPos = arc.Value.MidPoint;
            HeadingUtils.DrawHeadingDot(args.Display, dotPos, dotHeadings[k]);
          }
        }
      }
    }

    /// <summary>
    /// Exposure of Component.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.quinary;
    public override bool IsPreviewCapable => true;

    /// <summary>
    /// Provides an Icon for every component that will be visible in the User Interface.
    /// Icons need to be 24x24 pixels.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Properties.Resources.Diverging_Crossroads;

    /// <summary>
    /// Each component must have a unique Guid to identify it. 
    /// It is vital this Guid doesn't change otherwise old ghx files 
    /// that use the old ID will partially fail during loading.
    /// </summary>
    public override Guid ComponentGuid
    {
      get { return new Guid("f4dbc2b5-caed-447f-87fb-5140f107857f"); }
    }
  }
}
