/*
 * Turns each branch of input street curves into one or more cleaned route curves, a label point
 * per route and an index map back to the input branch, and draws them in the viewport.
 * SolveInstance scales every valid curve by 1000 about the origin. It then uses the first two
 * curves of a branch to pick one of three treatments: a single curve kept as is, a near-touching
 * pair chained along a sorted guide, or a roughly parallel pair rebuilt from a convex hull.
 * Results are scaled by 0.001 on the way out. The private helpers are stateless geometry steps,
 * except that FlipCurve reverses the curve object it receives. The three preview fields are
 * rewritten by each solve and read by DrawViewportWires, so the preview follows the last solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Geometry.ConvexHull;
using Grasshopper.Kernel.Types;
using StreetDataInsight.Properties;
using Rhino;
using Rhino.Geometry;

namespace StreetDataInsight
{
  public class RouteDraftCleaner : GH_Component
  {
    /// <summary>
    /// Every output curve of the last solve, flattened across routes; DrawViewportWires pairs it
    /// index by index with _previewNames, so both must hold one entry per curve.
    /// </summary>
    private List<Curve> _previewGeometry;
    /// <summary>
    /// Label anchors: one mid-length point per single curve, or one averaged point for a whole set
    /// of hull-rebuilt curves, so this count can be lower than the curve count.
    /// </summary>
    private List<Point3d> _previewCentroids;
    private List<string> _previewNames;

    public RouteDraftCleaner() : base(
      "StreetData | Route Draft Cleaner",
      "Route Draft Cleaner",
      "Cleans and aligns street polylines based on spatial continuity. If more than two curves are given, it attempts to reconstruct the route using at most two curves.",
      "StreetDataInsight", "02 | StreetData")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      // Names are matched to curve branches by position: branch i takes name i, and branches
      // beyond the end of this list get a null name.
      pManager.AddTextParameter("Street Names", "StNm", "The list of street names corresponding to the geometries to be processed.", GH_ParamAccess.list);
      // Tree access: each branch is one route to clean, and only its first two curves choose the
      // treatment.
      pManager.AddCurveParameter("Street Polylines", "StPoly", "The list containing street polylines, as geometry or GUIDs.", GH_ParamAccess.tree);
      pManager[0].Optional = true;
      pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddTextParameter("Street Names", "StNm", "Street names corresponding to the geometries.", GH_ParamAccess.list);
      pManager.AddIntegerParameter("Index Map", "IdxMap", "Mapping from original indices to reconstructed street indices.", GH_ParamAccess.tree);
      pManager.AddCurveParameter("Street Polylines", "StPoly", "Cleaned, aligned, or reconstructed street polylines.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // 1) Leer entradas
      var stNmList = new List<string>();
      DA.GetDataList(0, stNmList);

      GH_Structure<GH_Curve> scriptTree;
      DA.GetDataTree(1, out scriptTree);

      // Preview lists are reset before the empty-input check, so an empty tree clears the previous
      // preview instead of leaving it on screen.
      _previewGeometry = new List<Curve>();

      _previewCentroids = new List<Point3d>();
      _previewNames = new List<string>();

      // Returning here sets no outputs for this solve.
      if (scriptTree == null || scriptTree.IsEmpty)
        return;

      var stNmOut = new List<string>();
      var lineCentroids = new List<Point3d>();
      var streetNames = new List<string>();
      var lineStreetsList = new List<List<Curve>>();
      var idxMapList = new List<List<int>>();

      // Branches are visited by position, not by path, so i is both the name index and the value
      // written into the index map.
      for (int i = 0; i < scriptTree.PathCount; i++)
      {
        var normalized = scriptTree.Branches[i];
        string stNmUnique = i < stNmList.Count ? stNmList[i] : null;

        // ---------- 1) Convertir y normalizar ----------
        List<Curve> processed = new List<Curve>();
        if (normalized != null)
        {
          foreach (var arc in normalized)
          {
            // Null items and invalid curves are dropped; survivors are scaled by 1000 about the
            // origin, the reciprocal of DownscaleFinal's 0.001, so the absolute thresholds below
            // (0.07 and 0.0008) act on the enlarged curves.
            Curve c = arc?.Value;
            if (c != null && c.IsValid)
              processed.Add(GeoUtils.ScaleProgressive(c, Point3d.Origin, 1000, 3));
          }
        }

        // A branch with no usable curve produces nothing, not even an empty index-map branch.
        if (processed.Count == 0) continue;

        // ---------- 2) Procesar ----------
        var lineStreets2 = new List<Curve>();
        var centroids2 = new List<Point3d>();

        // Single curve: it is only scaled back and gets its mid-length point as label anchor.
        if (processed.Count == 1)
        {
          // PRIMER CASO
          var processed2 = DownscaleFinal(processed[0]);
          lineStreets2.Add(processed2);
          centroids2.Add(GetFinalPoint(processed2));
        }
        else
        {
          // Only the first two curves decide the case; any further curves are chained, kept or
          // hulled together with them, depending on the path taken.
          Curve arc1 = processed[0];
          Curve arc2 = processed[1];

          // SEGUNDO CASO
          if (AreCurvesSemiContiguous(arc1, arc2, 0.25))
          {
            var p1A = arc1.PointAtStart;
            var p2A = arc1.PointAtEnd;
            var p1B = arc2.PointAtStart;
            var p2B = arc2.PointAtEnd;

            // Only end-of-first to start-of-second and start-of-first to end-of-second are
            // measured, so a pair touching start-to-start or end-to-end goes to the per-curve
            // branch.
            double minDist = Math.Min(p2A.DistanceTo(p1B), p1A.DistanceTo(p2B));

            // Chain path: the mid-length points of all curves are sorted by X, then Y, then Z; the
            // sorted points form a guide polyline and the sorted indices give the order in which
            // curves are chained.
            if (minDist < 0.07)
            {
              var endpointLists = SortPoints(processed.Select(GetFinalPoint).ToList());
              var guidePoints = endpointLists.Item1;
              var guidePolyline = BuildPolyline(guidePoints);
              var guideCurve = guidePolyline?.ToNurbsCurve();

              // Each curve, in sorted order, is reversed in place where it runs against the guide
              // (or always, when the guide is null), then sampled at 3 divisions with ends, 4
              // points for an open curve, and all samples are joined into one polyline.
              var reorientedPoints = endpointLists.Item2
                .Select(i => processed[i])
                .Select(c => FlipCurve(c, guideCurve).Item1)
                .SelectMany(c => DivideCurvePoints(c, 3));

              var finalPolyline = BuildPolyline(reorientedPoints.ToList());

              // With fewer than two valid samples BuildPolyline returns null, the branch yields no
              // curve and is skipped below.
              if (finalPolyline != null)
              {
                // Simplified at 0.0008 in scaled units before downscaling, giving one curve and
                // one label point for the whole branch.
                var result = SimplifyCurve(finalPolyline.ToNurbsCurve(), 0.0008);
                var processed2 = DownscaleFinal(result);
                lineStreets2.Add(processed2);
                centroids2.Add(GetFinalPoint(processed2));
              }
            }
            else
            {
              // Procesar cada curva individualmente
              foreach (var arc in processed)
              {
                var processed2 = DownscaleFinal(arc);
                lineStreets2.Add(processed2);
                centroids2.Add(GetFinalPoint(processed2));
              }
            }
          }
          else
          {
            // TERCER CASO
            var tanA = DivideCurveTangents(arc1, 5);
            var tanB = DivideCurveTangents(arc2, 5);

            bool areParallel = IsParallel(tanA, tanB, 0.1);
            if (areParallel)
            {
              // Parallel path: every vertex of every curve goes into one cloud, the hull of that
              // cloud is cut at the points nearest the minimum-area rectangle corners, and the
              // longer pieces are rebuilt against the original curves.
              var pts = processed.SelectMany(c => ExplodeCurveVertices(c)).ToList();
              // hullPlane is the hull flattened onto world XY; a failed hull leaves this branch
              // empty.
              if (TryComputeConvexHull(pts, out var hullPlane, out var _, out var _) && hullPlane != null)
              {
                var hullCurve = hullPlane.ToNurbsCurve();
                var ptsBox = MinimumBoundingRectangle(pts);
                var paramsBox = new List<double>();
                foreach (var pt in ptsBox)
                {
                  // Corners with no closest point on the hull are skipped; the rectangle list has
                  // 5 entries because its first corner repeats.
                  if (TryGetClosestPoint(pt, hullCurve, out var _, out var t, out var _))
                    paramsBox.Add(t);
                }
                // With no rectangle corners, ShatterCurve returns an empty array and the branch
                // produces nothing.
                var RDBPolyCurves = ShatterCurve(hullCurve, paramsBox);
                var RDBPolyCurvesS = RDBPolyCurves.Select(s => (double)s.GetLength()).ToList();
                // Pieces are sorted by length ascending and the two shortest are dropped; a hull
                // cut into four pieces keeps its two longest.
                var RDBPolyCurvesF = SortCurvesByLength(RDBPolyCurvesS, RDBPolyCurves.ToList()).Skip(2).ToList();

                // Every input curve is sampled at 500 divisions (501 points when open) to form the
                // cloud that hull pieces snap to.
                var controlPts = processed.SelectMany(c => DivideCurvePoints(c, 500)).ToList();
                var listRDBPolyCurves = new List<Curve>();
                foreach (var RDBPolyCurve in RDBPolyCurvesF)
                {
                  // Each hull piece is sampled the same way and each sample is replaced by its
                  // nearest cloud point; exact duplicates are removed in first-seen order, so the
                  // piece follows the original street geometry before degree-1 chord
                  // interpolation.
                  var rdbControlPts = CreateSet(DivideCurvePoints(RDBPolyCurve, 500)
                    .Select(p =>
                    {
                      return FindClosestPointInCloud(p, controlPts, out var _, out var _);
                    })
                    .ToList());
                  var result = InterpolateCurve(rdbControlPts, degree: 1, periodic: false, knotStyleCode: 1);
                  // Interpolation returns null when fewer than two distinct valid points remain;
                  // such a piece is dropped.
                  if (result != null)
                  {
                    result = SimplifyCurve(result, 0.0008);
                    listRDBPolyCurves.Add(DownscaleFinal(result));
                  }
                }

                if (listRDBPolyCurves.Count > 0)
                {
                  // Rebuilt curves are reversed in place where they run against the first one; the
                  // tuple result is discarded because Reverse acts on the curve object itself.
                  var baseCrv = listRDBPolyCurves[0];
                  foreach (var c in listRDBPolyCurves)
                    FlipCurve(c, baseCrv);

                  lineStreets2.AddRange(listRDBPolyCurves);
                  // This path adds one label point, the average of the rebuilt curves' mid-length
                  // points, however many curves it outputs.
                  centroids2.Add(AveragePoint(listRDBPolyCurves.Select(GetFinalPoint)));
                }
              }
            }
            else
            {
              // Procesar cada curva individualmente
              foreach (var arc in processed)
              {
                var processed2 = DownscaleFinal(arc);
                lineStreets2.Add(processed2);
                centroids2.Add(GetFinalPoint(processed2));
              }
            }
          }
        }

        // Filtrar resultado
        if (lineStreets2.Count == 0) continue;

        // Nombres y centroides
        for (int j = 0; j < centroids2.Count; j++) stNmOut.Add(stNmUnique);
        lineCentroids.AddRange(centroids2);

        // Streets se “expanden” por nombre
        foreach (var _ in lineStreets2) streetNames.Add(stNmUnique);
        lineStreetsList.Add(lineStreets2);
        // Every curve of the route maps back to input branch i; for example branch 3 rebuilt into
        // two curves adds {3, 3}.
        idxMapList.Add(Enumerable.Repeat(i, lineStreets2.Count).ToList());
      }

      // ---------- 5) Construir árboles de salida ----------
      var idTreeOut = new GH_Structure<GH_Integer>();
      // Output branch k holds the k-th kept route, which matches input branch k only when no
      // earlier branch was skipped.
      for (int i = 0; i < idxMapList.Count; i++)
      {
        var path = new GH_Path(i);
        foreach (int v in idxMapList[i]) idTreeOut.Append(new GH_Integer(v), path);
      }

      // Streets: ramas por "índice de unión" (columna) para poder aplicar geometría por ramas separadas.
      var lineEachCentroidTree = new GH_Structure<GH_Curve>();
      {
        // Curve tree is transposed: branch col collects the col-th curve of every kept route,
        // padded with null. Example: routes with 1 and 3 curves give maxCount 3 and paths {0}:
        // [a0, b0], {1}: [null, b1], {2}: [null, b2].
        int maxCount = lineStreetsList.Count > 0 ? lineStreetsList.Max(b => b.Count) : 0;
        for (int col = 0; col < maxCount; col++)
        {
          var path = new GH_Path(col);
          foreach (var branch in lineStreetsList)
          {
            Curve c = (col < branch.Count) ? branch[col] : null;
            lineEachCentroidTree.Append(c != null ? new GH_Curve(c) : null, path);
          }
        }
      }

      // Guardar preview
      _previewGeometry = lineStreetsList.SelectMany(b => b).ToList();
      _previewCentroids = lineCentroids;
      _previewNames = streetNames;

      // Salidas
      DA.SetDataList(0, stNmOut);
      DA.SetDataTree(1, idTreeOut);
      DA.SetDataTree(2, lineEachCentroidTree);
    }

    /// <summary>
    /// Passes when any of the four endpoint-to-endpoint distances lies within toleranceFactor times
    /// the summed curve lengths of that sum itself. Example: lengths 3 and 2 give 5 and, at factor
    /// 0.25, a tolerance of 1.25, so some endpoint pair must be between 3.75 and 6.25 apart.
    /// </summary>
    private static bool AreCurvesSemiContiguous(Curve curve1, Curve curve2, double toleranceFactor = 0.05)
    {
      // Get the endpoints of both curves
      Point3d[] points1 = { curve1.PointAtStart, curve1.PointAtEnd };
      Point3d[] points2 = { curve2.PointAtStart, curve2.PointAtEnd };

      // Calculate distances between all endpoint combinations
      List<double> distances = new List<double>();
      foreach (var p1 in points1)
        foreach (var p2 in points2)
          distances.Add(p1.DistanceTo(p2));

      // Calculate the reference length (approximate total length of the two curves)
      double referenceLength = curve1.GetLength() + curve2.GetLength();
      // Define tolerance as a percentage of the reference length
      double tolerance = referenceLength * toleranceFactor;

      // Semi-contiguous: at least one of the four distance combinations is within the tolerance
      return distances.Any(d => Math.Abs(d - referenceLength) <= tolerance);
    }

    /// <summary>
    /// Mirrors the factor-1000 call made on input in SolveInstance, with the same origin and third
    /// argument.
    /// </summary>
    private static Curve DownscaleFinal(Curve curve) => GeoUtils.ScaleProgressive(curve, Point3d.Origin, 0.001, 3);

    /// <summary>
    /// Absolute values make opposite directions count as parallel. Example: products 1.0, 0.95 and
    /// 0.75 average 0.9, which passes at rangeTolerance 0.1. If either tangent list is empty,
    /// AverageNumbers throws.
    /// </summary>
    private static bool IsParallel(IList<Vector3d> tangentsA, IList<Vector3d> tangentsB, double rangeTolerance)
    {
      var value = AverageNumbers(DotProduct(tangentsA, tangentsB, true).Select(Math.Abs));
      return value >= 1 - rangeTolerance;
    }

    private static List<double> DotProduct(IList<Vector3d> vectorsA, IList<Vector3d> vectorsB, bool unitize)
    {
      if (vectorsA.Count == 0 || vectorsB.Count == 0)
        return new List<double>();

      // The shorter list is padded by repeating its last vector, so lists of 6 and 4 give 6
      // products, the last three all using B[3].
      int length = Math.Max(vectorsA.Count, vectorsB.Count);
      var result = new List<double>(length);

      for (int i = 0; i < length; i++)
      {
        var a = vectorsA[Math.Min(i, vectorsA.Count - 1)];
        var b = vectorsB[Math.Min(i, vectorsB.Count - 1)];

        if (unitize)
        {
          // Vector3d is a struct, so Unitize changes only these local copies and leaves the
          // caller's tangents untouched.
          a.Unitize();
          b.Unitize();
        }

        result.Add(Vector3d.Multiply(a, b));
      }

      return result;
    }

    private static double AverageNumbers(IEnumerable<double> values)
    {
      double sum = 0;
      int count = 0;
      foreach (double v in values)
      {
        sum += v;
        count++;
      }
      if (count == 0) throw new InvalidOperationException("AverageNumbers: no se puede promediar una secuencia vacía.");
      return sum / count;
    }

    private static Point3d AveragePoint(IEnumerable<Point3d> points)
    {
      Point3d sum = Point3d.Origin;
      int count = 0;

      foreach (var p in points)
      {
        sum = Point3d.Add(sum, p);
        count++;
      }

      if (count == 0)
        throw new InvalidOperationException("AveragePoint: no se puede promediar una secuencia vacía.");

      return sum / count;
    }

    /// <summary>
    /// Rotating-edge search in the XY plane: for each hull edge, hull points are projected onto the
    /// edge direction and its perpendicular, and the smallest resulting area wins, with ties
    /// keeping the first edge. Example: hull (0,0),(2,0),(2,1),(0,1) with its first edge along X
    /// gives ranges 0 to 2 and 0 to 1, area 2.
    /// </summary>
    private static List<Point3d> MinimumBoundingRectangle(IList<Point3d> points)
    {
      // Fewer than three hull points give an empty list, and callers then find no corners.
      if (!TryComputeConvexHull(points, out _, out _, out var hullIdx) || hullIdx.Count < 3)
        return new List<Point3d>();

      var hullPts2D = hullIdx.Select(i => points[i])
          .Select(p => new Point2d(p.X, p.Y))
          .ToList();

      int h = hullPts2D.Count;
      double minArea = double.PositiveInfinity;
      List<Vector2d> bestCorners = new List<Vector2d>();

      for (int i = 0; i < h; i++)
      {
        // The modulo wraps the last hull point back to the first, so the closing edge is tested as
        // well.
        int j = (i + 1) % h;

        Vector2d edgeVec = hullPts2D[j] - hullPts2D[i];
        edgeVec.Unitize();
        var perpVec = new Vector2d(-edgeVec.Y, edgeVec.X);

        var projections = hullPts2D
            .Select(p => p.X * edgeVec.X + p.Y * edgeVec.Y)
            .ToList();

        var perpProjections = hullPts2D
            .Select(p => p.X * perpVec.X + p.Y * perpVec.Y)
            .ToList();

        double minU = projections.Min();
        double maxU = projections.Max();
        double minV = perpProjections.Min();
        double maxV = perpProjections.Max();

        double width = maxU - minU;
        double height = maxV - minV;
        double area = width * height;
        if (area < minArea)
        {
          minArea = area;
          var corners2D = new List<Vector2d>
          {
            minU * edgeVec + minV * perpVec,
            maxU * edgeVec + minV * perpVec,
            maxU * edgeVec + maxV * perpVec,
            minU * edgeVec + maxV * perpVec
          };
          // The first corner is repeated, giving a closed 5-point outline at Z = 0 whatever the
          // input Z values were.
          corners2D.Add(corners2D[0]);
          bestCorners = corners2D;
        }
      }

      return bestCorners.Select(v => new Point3d(v.X, v.Y, 0)).ToList();
    }

    /// <summary>
    /// Runs Grasshopper's 2D hull solver; indices point back into points. The world-space outline
    /// keeps the original Z values, is closed by repeating its first point and loses segments
    /// shorter than 1% of the document tolerance; the plane-space copy is the same outline
    /// flattened to Z = 0.
    /// </summary>
    private static bool TryComputeConvexHull(
      IList<Point3d> points,
      out Polyline hullPlaneSpace,
      out Polyline hullWorldSpace,
      out List<int> indices)
    {
      hullPlaneSpace = null;
      hullWorldSpace = null;
      indices = new List<int>();

      // Fewer than two points give false, with both outlines null and an empty index list.
      if (points.Count < 2)
        return false;

      var node2s = new Node2List(points);
      var outIndices = new List<int>();
      var success = Solver.Compute(node2s, outIndices);
      if (!success) return false;

      var worldSpace = new Polyline();
      worldSpace.Capacity = outIndices.Count;
      foreach (var idx in outIndices) worldSpace.Add(points[idx]);
      if (worldSpace.Count > 1) worldSpace.Add(worldSpace[0]);
      worldSpace.DeleteShortSegments(0.01 * DocumentTolerance());

      var planeSpace = new Polyline(worldSpace);
      planeSpace.Transform(Transform.PlanarProjection(Plane.WorldXY));

      hullWorldSpace = worldSpace;
      hullPlaneSpace = planeSpace;
      indices = outIndices;

      return true;
    }

    /// <summary>
    /// Invalid points sort first, and valid points order by X, then Y, then Z through
    /// Point3d.CompareTo. The returned indices say where each sorted point came from, for example X
    /// values 5, 1 and 3 give indices 1, 2, 0. List.Sort is not stable, so equal points may swap.
    /// </summary>
    private static (List<Point3d>, List<int>) SortPoints(IList<Point3d> points)
    {
      var indexedPoints = new List<(Point3d point, int index)>(points.Count);

      // Emparejar cada punto con su índice original
      for (int i = 0; i < points.Count; i++)
      {
        indexedPoints.Add((points[i], i));
      }

      // Ordenar por coordenadas X, luego Y, luego Z
      indexedPoints.Sort((a, b) =>
      {
        bool aValid = a.point.IsValid;
        bool bValid = b.point.IsValid;

        if (!aValid && !bValid) return 0;
        if (!aValid) return -1;
        if (!bValid) return 1;

        return a.point.CompareTo(b.point);
      });

      // Descomponer los resultados ordenados
      var sortedPoints = new List<Point3d>(indexedPoints.Count);
      var sortedIndices = new List<int>(indexedPoints.Count);

      foreach (var item in indexedPoints)
      {
        sortedPoints.Add(item.point);
        sortedIndices.Add(item.index);
      }

      return (sortedPoints, sortedIndices);
    }

    /// <summary>
    /// Invalid points are dropped, and fewer than two remaining points give null; the 1e-16 limit
    /// removes only exactly coincident consecutive points.
    /// </summary>
    private static Polyline BuildPolyline(IList<Point3d> points, bool closed = false)
    {
      var polyline = new Polyline(points.Count);
      foreach (var point in points)
      {
        if (point.IsValid)
          polyline.Add(point);
      }
      if (polyline.Count < 2)
        return null;
      if (closed && !polyline.IsClosed)
        polyline.Add(polyline[0]);
      polyline.DeleteShortSegments(1e-16);
      return polyline;
    }

    /// <summary>
    /// Null in gives null out; the angle tolerance falls back to the document's, and the original
    /// curve is returned when Simplify yields nothing.
    /// </summary>
    private static Curve SimplifyCurve(Curve curve, double tolerance, double? angleTolerance = null)
    {
      if (curve == null) return null;
      double angleTol = angleTolerance ?? DocumentAngleTolerance();
      const CurveSimplifyOptions options = CurveSimplifyOptions.All;
      return curve.Simplify(options, tolerance, angleTol) ?? curve;
    }

    /// <summary>
    /// Divides into count parts with ends included, so an open curve gives count + 1 points and a
    /// closed one gives count; a failed division gives an empty list.
    /// </summary>
    private static List<Point3d> DivideCurvePoints(Curve curve, int count)
    {
      var points = new List<Point3d>();
      if (curve == null || count <= 0) return points;

      Point3d[] divisionPoints;
      if (curve.DivideByCount(count, true, out divisionPoints) is null || divisionPoints == null)
        return points;

      points.AddRange(divisionPoints);
      return points;
    }

    /// <summary>
    /// Tangents are taken at the same parameters DivideCurvePoints would use, so count 5 on an open
    /// curve gives 6 vectors.
    /// </summary>
    private static List<Vector3d> DivideCurveTangents(Curve curve, int count)
    {
      var tangents = new List<Vector3d>();
      if (curve == null || count <= 0) return tangents;

      Point3d[] divisionPoints;
      var parameters = curve.DivideByCount(count, true, out divisionPoints);
      if (parameters == null) return tangents;

      foreach (var t in parameters)
        tangents.Add(curve.TangentAt(t));

      return tangents;
    }

    /// <summary>
    /// Reverses curve in place when its direction disagrees with guide and reports whether it did.
    /// Checks run in order: null curve, no guide (always reverse), open near-straight guide
    /// (compare chord directions), then winding compared in each curve's plane.
    /// </summary>
    private static (Curve curve, bool flipped) FlipCurve(Curve curve, Curve guide)
    {
      if (curve == null)
        return (null, false);

      // No hay guía: reversión segura.
      if (guide == null)
      {
        curve.Reverse();
        return (curve, true);
      }

      // Si la guía es línea abierta, usa comparación de direcciones extremas.
      if (!guide.IsClosed)
      {
        double guideLength = guide.GetLength();
        // The guide counts as straight when it deviates less than 1% of its own length from a
        // line.
        if (guide.IsLinear(guideLength * 0.01))
        {
          var guideDir = guide.PointAtEnd - guide.PointAtStart;

          // A closed curve is never reversed against a straight guide.
          if (curve.IsClosed)
            return (curve, false);

          var curveDir = curve.PointAtEnd - curve.PointAtStart;
          // With a 90° tolerance, IsParallelTo returns 1 for any chord within 90° of the guide
          // direction; every other case reverses the curve.
          if (guideDir.IsParallelTo(curveDir, 1.5707963267948966) != 1)
          {
            curve.Reverse();
            return (curve, true);
          }

          return (curve, false);
        }
      }

      // Caso general: orientation (2D) numérica estable usando control polygons.
      Plane curvePlane = CurvePlane(curve);
      Plane guidePlane = CurvePlane(guide);

      // Extraer polígonos de control
      Polyline cp = curve.ToNurbsCurve().Points.ControlPolygon();
      Polyline refPoints = guide.ToNurbsCurve().Points.ControlPolygon();

      // Normals within 45° give 1, within 45° of opposite give -1, otherwise 0.
      int planesParallelism = curvePlane.ZAxis.IsParallelTo(guidePlane.ZAxis, 0.78539816339744828); // ~45°
      switch (planesParallelism)
      {
        case -1:
          // Opposite normals invert the apparent winding, so here matching winding means opposite
          // direction and the curve is reversed.
          if (IsClockwise(cp, curvePlane) != IsClockwise(refPoints, guidePlane))
            return (curve, false);
          curve.Reverse();
          return (curve, true);

        case 1:
          if (IsClockwise(cp, curvePlane) != IsClockwise(refPoints, guidePlane))
          {
            curve.Reverse();
            return (curve, true);
          }
          return (curve, false);

        default:
          // Roughly perpendicular planes fall back to the tangent vote in IsAligned.
          if (IsAligned(curve, guide))
            return (curve, false);

          curve.Reverse();
          return (curve, true);
      }
    }

    /// <summary>
    /// Tries an exact plane within 1% of the curve length, then a least-squares fit to the control
    /// polygon, and otherwise returns Plane.Unset.
    /// </summary>
    private static Plane CurvePlane(Curve curve)
    {
      // Primero intentar con plano exacto
      if (curve.TryGetPlane(out Plane curvePlane, curve.GetLength() * 0.01))
        return curvePlane;

      // Si no hay plano exacto, usar plano ajustado
      if (Plane.FitPlaneToPoints(curve.ToNurbsCurve().Points.ControlPolygon(), out curvePlane) == PlaneFitResult.Success)
        return curvePlane;

      return Plane.Unset;
    }

    /// <summary>
    /// Maps the polyline into world XY, flattens it, closes it and sums (x2 − x1)(y2 + y1); a
    /// positive sum means clockwise. Example: square (0,0),(1,0),(1,1),(0,1) sums to −2, so it is
    /// counter-clockwise. The polyline passed in is modified.
    /// </summary>
    private static bool IsClockwise(Polyline cp, Plane plane)
    {
      // Proyectar al plano world XY
      cp.Transform(Transform.PlaneToPlane(plane, Plane.WorldXY));
      cp.Transform(Transform.PlanarProjection(Plane.WorldXY));

      if (!cp.IsClosed)
        cp.Add(cp[0]);

      // Calcular área orientada usando control polygon transformado
      double directionSum = 0;
      for (int i = 0; i < cp.Count - 1; i++)
      {
        double dx = cp[i + 1].X - cp[i].X;
        double sy = cp[i + 1].Y + cp[i].Y;
        directionSum += dx * sy;
      }

      return directionSum > 0;
    }

    /// <summary>
    /// Samples SpanCount × min(Degree, 3) parameters evenly from the domain start, end excluded,
    /// and compares each tangent with the guide tangent at the closest guide point. Agreement
    /// within 90° adds a vote, disagreement removes one, and a tie counts as aligned. Example: a
    /// degree-1 polyline with 4 spans gives 4 samples.
    /// </summary>
    private static bool IsAligned(Curve curve, Curve guide)
    {
      int count = curve.SpanCount * Math.Min(curve.Degree, 3);

      int alignment = 0;
      for (int i = 0; i < count; i++)
      {
        double t = curve.Domain.ParameterAt((double)i / (double)count);
        Point3d pt = curve.PointAt(t);
        Vector3d tn = curve.TangentAt(t);

        // Samples with no closest guide point cast no vote.
        if (guide.ClosestPoint(pt, out double gTrg))
        {
          Vector3d gTn = guide.TangentAt(gTrg);

          if (tn.IsParallelTo(gTn, 1.5707963267948966) >= 0)
            alignment++;
          else
            alignment--;
        }
      }
      return alignment >= 0;
    }

    /// <summary>
    /// Takes the start of the first segment and then the end of each segment, so n connected
    /// segments give n + 1 points and a closed outline repeats its start.
    /// </summary>
    private static List<Point3d> ExplodeCurveVertices(Curve curve, bool recursive = true)
    {
      var segments = new List<Curve>();
      CurveSegments(segments, curve, recursive);

      var pts = new List<Point3d>();
      if (segments.Count > 0) pts.Add(segments[0].PointAtStart);
      foreach (var seg in segments) pts.Add(seg.PointAtEnd);
      return pts;
    }

    /// <summary>
    /// Poly-curves are exploded (recursively after removing nesting), polylines become one line per
    /// edge, lines and arcs are copied, and anything else is split at its C1 breaks as NURBS.
    /// Returns false only for null input or an empty explode.
    /// </summary>
    private static bool CurveSegments(List<Curve> list, Curve curve, bool recursive)
    {
      if (curve == null) return false;

      if (curve is PolyCurve polycurveSeg)
      {
        if (recursive) polycurveSeg.RemoveNesting();

        Curve[] segments = polycurveSeg.Explode();
        if (segments == null || segments.Length == 0) return false;

        if (recursive)
        {
          foreach (var seg in segments)
            CurveSegments(list, seg, true);
        }
        else
        {
          list.AddRange(segments);
        }
        return true;
      }

      if (curve is PolylineCurve polylineSeg)
      {
        for (int i = 0; i < polylineSeg.PointCount - 1; i++)
          list.Add(new LineCurve(polylineSeg.Point(i), polylineSeg.Point(i + 1)));
        return true;
      }

      if (curve.TryGetPolyline(out Polyline sub_pl))
      {
        for (int i = 0; i < sub_pl.Count - 1; i++)
          list.Add(new LineCurve(sub_pl[i], sub_pl[i + 1]));
        return true;
      }

      if (curve is LineCurve line) { list.Add(line.DuplicateCurve()); return true; }
      if (curve is ArcCurve arc) { list.Add(arc.DuplicateCurve()); return true; }

      // The two-argument call binds to the NurbsCurve overload below, not back to this method.
      return CurveSegments(list, curve.ToNurbsCurve());
    }

    // Exportar segmentos NURBS separados en sus discontinuidades
    private static bool CurveSegments(List<Curve> list, NurbsCurve nurbs)
    {
      // countBefore lets the fallback below detect that this call added nothing, even when the
      // list already holds pieces of earlier curves.
      int countBefore = list.Count;

      if (nurbs == null) return false;

      double segStart = nurbs.Domain.Min;
      double domainEnd = nurbs.Domain.Max;

      // Each span between consecutive C1 breaks is trimmed into its own piece; near-zero spans and
      // invalid trims are skipped.
      while (nurbs.GetNextDiscontinuity(
        Continuity.C1_locus_continuous,
        segStart,
        domainEnd,
        out double segEnd))
      {
        var seg = new Interval(segStart, segEnd);
        segStart = segEnd;

        if (seg.Length < 1e-16) continue;

        Curve curveSeg = nurbs.Trim(seg);
        if (curveSeg != null && curveSeg.IsValid)
          list.Add(curveSeg);
      }

      // Añadir el último segmento (desde la última discontinuidad hasta el final)
      var lastSeg = new Interval(segStart, domainEnd);
      if (lastSeg.Length > 1e-16)
      {
        Curve lastPart = nurbs.Trim(lastSeg);
        if (lastPart != null && lastPart.IsValid)
          list.Add(lastPart);
      }

      // Asegura que al menos la curva completa se añada si no se han encontrado fallos.
      if (list.Count == countBefore)
      {
        list.Add(nurbs);
      }

      return true;
    }

    private static bool TryGetClosestPoint(
    Point3d point,
    Curve curve,
    out Point3d closestPoint,
    out double parameter,
    out double distance)
    {
      // On failure the outputs stay Point3d.Unset and NaN, so callers must check the return value
      // before using them.
      closestPoint = Point3d.Unset;
      parameter = double.NaN;
      distance = double.NaN;

      if (curve == null || !point.IsValid)
        return false;

      if (!curve.ClosestPoint(point, out parameter))
        return false;

      closestPoint = curve.PointAt(parameter);
      distance = point.DistanceTo(closestPoint);
      return true;
    }

    /// <summary>
    /// Parameters outside the curve domain are dropped; no parameters, or a failed split, give an
    /// empty array.
    /// </summary>
    private static Curve[] ShatterCurve(Curve curve, IList<double> parameters)
    {
      if (curve == null || parameters == null || parameters.Count == 0)
        return Array.Empty<Curve>();

      Interval domain = curve.Domain;

      var validParams = parameters
          .Where(t => t >= domain.Min && t <= domain.Max)
          .ToList();

      return curve.Split(validParams) ?? Array.Empty<Curve>();
    }

    /// <summary>
    /// Sorts ascending by key while keeping each curve paired with its key; lists of different
    /// lengths throw.
    /// </summary>
    private static List<Curve> SortCurvesByLength(IList<double> keys, IList<Curve> values)
    {
      if (keys.Count != values.Count)
        throw new ArgumentException("SortCurvesByLength: las listas de claves y valores deben tener igual longitud.");

      // Emparejado para no desincronizar
      var paired = keys.Zip(values, (k, v) => (k, v)).ToList();
      paired.Sort((a, b) => a.k.CompareTo(b.k));

      return paired.Select(p => p.v).ToList();
    }

    /// <summary>
    /// Linear scan that skips invalid cloud points; on ties the first minimum wins, and with no
    /// valid point it returns Point3d.Unset, index −1 and double.MaxValue.
    /// </summary>
    private static Point3d FindClosestPointInCloud(Point3d point, IList<Point3d> cloud, out int index, out double distance)
    {
      index = -1;
      distance = double.MaxValue;
      Point3d closest = Point3d.Unset;

      for (int i = 0; i < cloud.Count; i++)
      {
        if (!cloud[i].IsValid) continue;

        double d = point.DistanceTo(cloud[i]);
        if (d < distance)
        {
          distance = d;
          index = i;
          closest = cloud[i];
        }
      }

      return closest;
    }

    /// <summary>
    /// Removes exact duplicates while keeping first-seen order; each point is compared with all
    /// kept points, so cost grows with the square of the count.
    /// </summary>
    private static List<Point3d> CreateSet(IList<Point3d> points)
    {
      var set = new List<Point3d>(points.Count);
      foreach (var p in points)
      {
        bool exists = false;
        foreach (var q in set)
        {
          if (q == p)
          {
            exists = true;
            break;
          }
        }
        if (!exists) set.Add(p);
      }
      return set;
    }

    /// <summary>
    /// Degree is clamped to 1..11 and forced odd (2 becomes 3, 10 becomes 11). knotStyleCode is
    /// clamped to 0..2: 0 uniform, 1 chord, 2 chord square root, with periodic variants when
    /// periodic is set. Invalid points are dropped, and fewer than two valid points give null.
    /// </summary>
    private static Curve InterpolateCurve(IList<Point3d> points, int degree, bool periodic, int knotStyleCode)
    {
      // clamp parámetros
      if (degree < 1) degree = 1;
      if (degree > 11) degree = 11;

      if (degree % 2 == 0) degree += 1;

      // KnotStyle
      if (knotStyleCode < 0) knotStyleCode = 0;
      if (knotStyleCode > 2) knotStyleCode = 2;

      CurveKnotStyle knotStyle;
      switch (knotStyleCode)
      {
        case 1:
          knotStyle = periodic ? CurveKnotStyle.ChordPeriodic : CurveKnotStyle.Chord;
          break;
        case 2:
          knotStyle = periodic ? CurveKnotStyle.ChordSquareRootPeriodic : CurveKnotStyle.ChordSquareRoot;
          break;
        default:
          knotStyle = periodic ? CurveKnotStyle.UniformPeriodic : CurveKnotStyle.Uniform;
          break;
      }

      var pts = points.Where(p => p.IsValid).ToList();
      if (pts.Count < 2) return null;

      // Para closed: asegúrate de que el último punto sea igual al primero
      if (periodic)
      {
        // A periodic curve is closed by appending the first point unless the ends already
        // coincide.
        if (pts[0].DistanceTo(pts[pts.Count - 1]) > RhinoMath.ZeroTolerance)
          pts.Add(pts[0]);
      }

      return Curve.CreateInterpolatedCurve(pts, degree, knotStyle);
    }

    /// <summary>
    /// The point at half the arc length is used as each route's label anchor; null input throws.
    /// </summary>
    private static Point3d GetFinalPoint(Curve curve)
    {
      if (curve == null) throw new ArgumentNullException(nameof(curve));
      return curve.PointAtNormalizedLength(0.5);
    }

    public override bool IsPreviewCapable => true;
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    protected override Bitmap Icon => Resources.RouteDraftCleaner;

    public override Guid ComponentGuid => new Guid("5a792993-4b82-4408-9cc1-1246523f2e6a");

    /// <summary>
    /// Draws every stored curve in aqua at width 2. Labels appear only while this component is
    /// selected and the name count matches the curve count; each label point is tagged with the
    /// name of the curve whose mid-length point lies nearest, and null or empty names draw no dot.
    /// </summary>
    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
      base.DrawViewportWires(args);

      if (_previewGeometry == null)
        return;

      foreach (var c in _previewGeometry)
      {
        if (c == null) continue;
        args.Display.DrawCurve(c, Color.Aqua, 2);
      }

      if (_previewCentroids == null || _previewNames == null)
        return;
      if (_previewGeometry.Count != _previewNames.Count)
        return;

      var doc = OnPingDocument();
      if (doc == null || !doc.SelectedObjects().Any(o => o.InstanceGuid == InstanceGuid))
        return;

      var midPoints = new List<Point3d>(_previewGeometry.Count);
      for (int i = 0; i < _previewGeometry.Count; i++)
        midPoints.Add(_previewGeometry[i].PointAtNormalizedLength(0.5));

      foreach (var cent in _previewCentroids)
      {
        double best = double.MaxValue;
        string bestName = null;

        for (int k = 0; k < midPoints.Count; k++)
        {
          double d = cent.DistanceTo(midPoints[k]);
          if (d < best)
          {
            best = d;
            bestName = _previewNames[k];
          }
        }

        if (!string.IsNullOrEmpty(bestName))
        {
          var td = new TextDot(bestName, cent);
          args.Display.DrawDot(td, Color.Black, Color.White, Color.Black);
        }
      }
    }
  }
}
