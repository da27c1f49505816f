/*
 * Takes block outlines, closes each one and finds its corners, then splits the outline at those
 * corners. It returns the resulting edges, their midpoints and letter labels, sorted by direction
 * from the block centroid. SolveInstance works in phases. First it closes each curve, scales it by
 * 1000 and takes corners either from a simple-polygon test or from a minimum bounding rectangle
 * snapped to control points. It then builds a planar brep, splits the brep's outer boundary at the
 * corners and orders the pieces by heading, starting from the piece nearest north. The results are
 * stored in three private fields that DrawViewportWires reads to draw edges and letter dots, so
 * the preview shows the last solve that reached its end.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper;
using Grasshopper.Kernel.Data;
using GH_IO.Serialization;
using Rhino;
using Rhino.Geometry;
using System.Linq;

namespace StreetDataInsight
{
   public class Block4Split : GH_Component
    {
        /// <summary>
        /// Edge curves for each block at real scale, one inner list per output branch, already in
        /// sorted order; DrawViewportWires colors them by their index within the block.
        /// </summary>
        private List<List<Curve>> _previewEdges               = new List<List<Curve>>();
        /// <summary>
        /// Letter-dot positions for each block: each edge midpoint moved one unit toward the
        /// centroid in the ×1000 space and then scaled back, so the dot sits just inside its edge.
        /// </summary>
        private List<List<Point3d>> _previewLetterPoints       = new List<List<Point3d>>();
        /// <summary>
        /// Letters that pair entry by entry with _previewLetterPoints; the preview draws pairs only
        /// up to the shorter of the two lists.
        /// </summary>
        private List<List<string>>  _previewLetters            = new List<List<string>>();

        public override bool IsPreviewCapable
        {
            get { return true; }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.tertiary; }
        }

        protected override System.Drawing.Bitmap Icon => StreetDataInsight.Properties.Resources.Block4Split;

        public Block4Split()
          : base("StreetData | Block4Split", "Block4Split", "Simplifies and segments each urban block polyline into four edges, ordered radially.", "StreetDataInsight", "02 | StreetData")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Block Polyline", "BlkPoly", "Polylines representing each urban block.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Clockwise", "Cw", "If True the edge order will follow a clockwise orientation; if False, it will be counterclockwise.", GH_ParamAccess.item, true);
            // Marked optional so the component accepts no input; when GetDataList fails,
            // SolveInstance returns before touching the outputs or the preview fields.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Tree outputs: branch {i} of all three trees describes the same block, and item k in
            // each branch is the same edge.
            pManager.AddPointParameter("Edge Midpoints", "EdgeMidpts", "Middle Edge Point.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Block Letter", "BlkLtr", "Labels assigned to each edge ('A', 'B', 'C', 'D').", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Block Edges", "BlkEdge", "The segmented edges of each block, ordered accordingly.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var blkpoly = new List<Curve>();
            // Returning here leaves the preview fields from the previous solve in place.
            if (!DA.GetDataList(0, blkpoly)) return;

            bool clockwise = true;
            // Stays true when the input is left at its default or cannot be read.
            DA.GetData(1, ref clockwise);

            // Tolerancias estándar del documento
            double tol     = DocTolerance();
            // Angle tolerance in radians, used only to decide whether two straight segments are
            // collinear.
            double angleTol = DocAngleTolerance();

            // The four *AllFinal lists are filled in lockstep, one entry per output block, so
            // index i in each refers to the same block.
            var midptsAllFinal = new List<List<Point3d>>();
            var lettersAllFinal = new List<List<string>>();
            var edgesAllFinal   = new List<List<Curve>>();
            var letterPtsAllFinal = new List<List<Point3d>>();

            // ── Fase 0: preprocesamiento y cálculo de áreas ──────────────────
            var geomPolylines = new List<Curve>();
            // Phase 0 fills geomPolylines, areas and geomMidpts together; despite its name,
            // geomMidpts holds each block's corner points in the ×1000 space.
            var areas         = new List<double>();
            var geomMidpts    = new List<List<Point3d>>();

            foreach (Curve rawInput in blkpoly)
            {
                if (rawInput == null) continue;

                // Works on a copy so that MakeClosed does not alter the caller's input curve.
                Curve poly = rawInput.DuplicateCurve();
                // MakeClosed only closes gaps within tolerance; larger gaps are handled below by
                // joining a closing line.
                poly.MakeClosed(tol);

                if (!poly.IsClosed)
                {
                    // Edge case: single linear segment → degenerate, one midpoint
                    Curve[] segs = poly.DuplicateSegments();
                    // An open curve made of one straight segment cannot enclose an area, so it is
                    // emitted at once as a single edge labeled A, in model scale. Because these
                    // entries enter the final lists during Phase 0, they come before every closed
                    // block in the output branch order.
                    if (segs != null && segs.Length == 1 && segs[0].IsLinear(tol))
                    {
                        Point3d mid = poly.PointAtNormalizedLength(0.5);
                        edgesAllFinal.Add(new List<Curve> { poly });
                        lettersAllFinal.Add(new List<string> { "A" });
                        midptsAllFinal.Add(new List<Point3d> { mid });
                        letterPtsAllFinal.Add(new List<Point3d> { mid });
                        continue;
                    }

                    // Closes the gap by joining a straight line from the end point back to the
                    // start; if the join does not produce a closed curve, the block is skipped
                    // with a warning.
                    Curve[] closer = Curve.JoinCurves(
                        new Curve[] { poly, new LineCurve(poly.PointAtEnd, poly.PointAtStart) }, tol);
                    if (closer == null || closer.Length == 0 || !closer[0].IsClosed)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "Un bloque quedó abierto y no se pudo cerrar automáticamente; fue omitido.");
                        continue;
                    }
                    poly = closer[0];
                }

                // All later geometry work happens on a copy scaled by 1000 about the world origin;
                // Phase 4 scales the results back by 0.001.
                Curve geomPoly = GeoUtils.ScaleProgressive(poly, Point3d.Origin, 1000.0, 3);

                // ── Extraer las esquinas de la polilínea simple ───────────────
                List<Point3d> cornerList;
                // First route: the closed curve reduces to 2 to 4 corners after collinear straight
                // segments are merged, and those corners are used directly as break points.
                if (TryGetSimplePolygonCorners(poly, tol, angleTol, out cornerList))
                {
                    // Escalar las esquinas a geomscale
                    var geomCornerList = cornerList.Select(p => GeoUtils.ScaleProgressive(p, Point3d.Origin, 1000.0, 3)).ToList();
                    AreaMassProperties amp = AreaMassProperties.Compute(geomPoly);
                    // A failed area computation records 0, which still keeps the three parallel
                    // lists aligned.
                    double area = amp != null ? amp.Area : 0.0;
                    geomPolylines.Add(geomPoly);
                    areas.Add(area);
                    geomMidpts.Add(geomCornerList);
                    continue;
                }

                // ── Fallback: geometría compleja → bounding rectangle ─────────
                List<Point3d> points    = PopulateCurve(geomPoly, 150, 1);
                // The rectangle is computed in XY and comes back as five points, with the first
                // repeated at the end; fewer than three hull points yields an empty list.
                List<Point3d> rectangle = MinimumBoundingRectangle(points);
                if (rectangle.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Un bloque fue omitido: no se pudo calcular su bounding rectangle mínimo.");
                    continue;
                }

                // Each rectangle corner is replaced by the nearest control point of the scaled
                // outline, so break points land on actual vertices; for a polyline, the control
                // points are its vertices.
                List<Point3d> controlPts = GetControlPoints(geomPoly);
                var geomSnappedRect = new List<Point3d>();
                foreach (Point3d rpt in rectangle)
                    geomSnappedRect.Add(ClosestPointInCloud(rpt, controlPts));

                AreaMassProperties amp2 = AreaMassProperties.Compute(geomPoly);
                double area2 = amp2 != null ? amp2.Area : 0.0;
                geomPolylines.Add(geomPoly);
                areas.Add(area2);
                geomMidpts.Add(geomSnappedRect);
            }

            // Ascending copy of the areas; geomPolylines and geomMidpts keep input order.
            var sortedAreas = new List<double>(areas);
            sortedAreas.Sort();

            // The three lists are appended together in Phase 0, so this is their common count.
            int nValid = Math.Min(sortedAreas.Count, Math.Min(geomPolylines.Count, geomMidpts.Count));
            for (int idx = 0; idx < nValid; idx++)
            {
                double targetArea = sortedAreas[idx];
                Curve  geomPoly   = geomPolylines[idx];
                List<Point3d> geomMidptList = geomMidpts[idx];

                // ── Fase 1: offset para detectar auto-intersecciones ──
                double offsetDist = (targetArea < sortedAreas[0]) ? 0.0 : -1.1;
                // OffsetLoose returns the curve unchanged for a zero distance; -1.1 in the ×1000
                // space is 0.0011 model units, applied by moving control points sideways.
                Curve offsetCrv = OffsetLoose(geomPoly, offsetDist);

                // Intentar split en auto-intersecciones; si Shatter falla, el bloque se omite; si no, se usa geomPoly directo.
                List<Point3d> selfIntPts;
                List<double>  selfIntParams;
                // Self-intersection parameters of the offset curve; when Intersection.CurveSelf
                // finds none, an intersection of the curve against itself is used instead.
                GetSelfIntersections(offsetCrv, tol, out selfIntPts, out selfIntParams);

                Curve[] shatteredSelf = Shatter(offsetCrv, selfIntParams);
                // Only whether Shatter returned pieces matters here. A non-null result lets the
                // block continue with the unoffset scaled outline geomPoly as its contour. A null
                // result, meaning no parameter lay inside the domain, skips the block with a
                // warning.
                Curve   contour       = (shatteredSelf != null) ? geomPoly : null;

                if (contour == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Un bloque no generó contorno válido en la rama Shatter/BlockContour (ver bitácora 9.4) y fue omitido.");
                    continue;
                }

                // ── Fase 2: crear brep planar y obtener su borde exterior ────────
                Brep[] planarBreps = Brep.CreatePlanarBreps(new List<Curve> { contour }, tol);
                // A contour that cannot become a planar surface is skipped without a warning.
                if (planarBreps == null || planarBreps.Length == 0) continue;

                // Tomar el brep de mayor área (maneja offsets que parten el contorno)
                Brep offsetBrep = null;
                // Starting from double.MinValue means any brep with a computed area beats it; if
                // no area can be computed, offsetBrep stays null and the block is skipped.
                double maxBrepArea = double.MinValue;
                foreach (Brep b in planarBreps)
                {
                    AreaMassProperties bamp = AreaMassProperties.Compute(b);
                    if (bamp != null && bamp.Area > maxBrepArea) { maxBrepArea = bamp.Area; offsetBrep = b; }
                }
                if (offsetBrep == null) continue;

                AreaMassProperties offsetAmp = AreaMassProperties.Compute(offsetBrep);
                if (offsetAmp == null) continue;
                // The area centroid of the chosen surface is the hub for the radial headings in
                // Phase 3.
                Point3d centroidSrfB = offsetAmp.Centroid;

                // Naked edges joined with the document tolerance; the first joined curve is taken
                // as the outer boundary.
                Curve boundaryCrv = GetBrepBoundaryCurve(offsetBrep);
                if (boundaryCrv == null) continue;

                // Esquinas proyectadas sobre el borde exterior → actúan como breakpoints
                List<double> breakParams = new List<double>();
                // Each corner is projected to its closest parameter on the boundary; corners whose
                // projection fails are dropped, so fewer break points give fewer edges.
                foreach (Point3d mp in geomMidptList)
                {
                    double param;
                    if (boundaryCrv.ClosestPoint(mp, out param))
                        breakParams.Add(param);
                }

                // Splitting the closed boundary at the break parameters gives the pieces between
                // consecutive parameters; a null result skips the block.
                Curve[] cornerSegments = Shatter(boundaryCrv, breakParams);
                if (cornerSegments == null) continue;

                // Midpoint by arc length, so it lies on the edge even when the edge bends.
                List<Point3d> shatteredMidpts = cornerSegments
                    .Select(c => c.PointAtNormalizedLength(0.5))
                    .ToList();

                // Mover cada midpoint hacia el centroide para calcular el heading radial
                var movedMidptList = new List<Point3d>();
                // Each midpoint moves one unit toward the centroid, which is 0.001 model units
                // after rescaling, giving the radial direction and the dot position.
                foreach (Point3d rpt in shatteredMidpts)
                {
                    var dir = centroidSrfB - rpt;
                    dir.Unitize();
                    movedMidptList.Add(rpt + dir);
                }

                // ── Fase 3: ordenar midpoints por heading radial ───────────────
                var finalRadialLines = movedMidptList
                    .Select(m => new Line(centroidSrfB, m))
                    .ToList();

                // One heading per edge, measured from the centroid toward the edge's moved
                // midpoint; the code below treats headings as degrees from 0 to 360 with north at
                // 0.
                int nEdges = finalRadialLines.Count;
                double[] headings = new double[nEdges];
                for (int k = 0; k < nEdges; k++)
                    headings[k] = HeadingUtils.ClockwiseFromNorth(finalRadialLines[k].From, finalRadialLines[k].To);

                // Ancla: segmento cuyo heading está más al norte (wrap: min(h, 360-h))
                int anchor = 0;
                // Anchor example: headings 10, 100, 190 and 280 give distances to north of 10,
                // 100, 170 and 80, so edge 0 is the anchor; a heading of 350 would also give 10 by
                // wrapping. Ties keep the lower index, because only a strictly smaller distance
                // replaces the best.
                double bestDist = double.MaxValue;
                for (int k = 0; k < nEdges; k++)
                {
                    double distToNorth = Math.Min(headings[k], 360.0 - headings[k]);
                    if (distToNorth < bestDist) { bestDist = distToNorth; anchor = k; }
                }

                // The sort key is the angle swept from the anchor in the chosen direction, so the
                // anchor gets key 0 and becomes A. With headings 10, 100, 190, 280, clockwise keys
                // 0, 90, 180, 270 order them 10, 100, 190, 280. Counterclockwise keys 0, 270, 180,
                // 90 order them 10, 280, 190, 100. OrderBy is stable, so equal keys keep edge
                // order.
                List<int> sortedOrder = Enumerable.Range(0, nEdges)
                    .OrderBy(edgeIdx => clockwise
                        ? (headings[edgeIdx] - headings[anchor] + 360.0) % 360.0
                        : (headings[anchor] - headings[edgeIdx] + 360.0) % 360.0)
                    .ToList();

                // ── Fase 4: segmentos y midpoints a escala real ───────────────
                // (se computaron en scale-1000 para robustez numérica; se escalan ×0.001 al final)
                List<Curve>   cornerSegmentsScaled   = cornerSegments.Select(c => GeoUtils.ScaleProgressive(c,                    Point3d.Origin, 1.0 / 1000.0, 3)).ToList();
                // Edge midpoints are taken again from the rescaled segments for the Edge Midpoints
                // output.
                List<Point3d> cornerSegmentsRealMiddle = cornerSegmentsScaled.Select(c => c.PointAtNormalizedLength(0.5)).ToList();
                List<Point3d> movedMiddleScaled        = movedMidptList.Select(m => GeoUtils.ScaleProgressive(m, Point3d.Origin, 1.0 / 1000.0, 3)).ToList();

                // sortedOrder holds each index from 0 to nEdges-1 once, and all three source lists
                // have nEdges items, so the range filters keep every index and the three sorted
                // lists stay aligned.
                var edgesSorted  = sortedOrder.Where(idx => idx >= 0 && idx < cornerSegmentsScaled.Count).Select(idx => cornerSegmentsScaled[idx]).ToList();
                var ptsSorted    = sortedOrder.Where(idx => idx >= 0 && idx < cornerSegmentsRealMiddle.Count).Select(idx => cornerSegmentsRealMiddle[idx]).ToList();
                var pts2Sorted   = sortedOrder.Where(idx => idx >= 0 && idx < movedMiddleScaled.Count).Select(idx => movedMiddleScaled[idx]).ToList();

                var letters      = new List<string>();
                // Letters follow sorted position, not the original edge: position 0 is A, 1 is B,
                // and so on for however many edges there are.
                for (int k = 0; k < sortedOrder.Count; k++) letters.Add(((char)('A' + k)).ToString());

                midptsAllFinal.Add(ptsSorted);
                lettersAllFinal.Add(letters);
                edgesAllFinal.Add(edgesSorted);
                letterPtsAllFinal.Add(pts2Sorted);
            }

            // The preview fields are replaced wholesale with the new lists, so blocks from earlier
            // solves are not kept.
            _previewEdges        = edgesAllFinal;
            _previewLetterPoints = letterPtsAllFinal;
            _previewLetters      = lettersAllFinal;

            DataTree<Point3d> pointTree  = new DataTree<Point3d>();
            DataTree<string>  letterTree = new DataTree<string>();
            DataTree<Curve>   edgeTree   = new DataTree<Curve>();
            // Branch numbers follow append order: single-segment blocks first, then closed blocks
            // in input order, with skipped blocks leaving no branch.
            for (int i = 0; i < midptsAllFinal.Count; i++)
            {
                var path = new GH_Path(i);
                pointTree.AddRange(midptsAllFinal[i], path);
                letterTree.AddRange(lettersAllFinal[i], path);
                edgeTree.AddRange(edgesAllFinal[i], path);
            }
            DA.SetDataTree(0, pointTree);
            DA.SetDataTree(1, letterTree);
            DA.SetDataTree(2, edgeTree);
        }

        // ── Preview ───────────────────────────────────────────────────────────

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Four blues from light to dark; edge j of each block takes color j mod 4, so with
            // four edges A is lightest and D is darkest.
            var edgeColors = new System.Drawing.Color[]
            {
                System.Drawing.Color.FromArgb(220, 230, 245),  // índice 0 — más claro
                System.Drawing.Color.FromArgb(160, 185, 220),  // índice 1
                System.Drawing.Color.FromArgb(110, 145, 195),  // índice 2
                System.Drawing.Color.FromArgb(60,  105, 170),  // índice 3 — más oscuro
            };

            if (_previewEdges != null)
            {
                foreach (var edgeGroup in _previewEdges)
                {
                    for (int j = 0; j < edgeGroup.Count; j++)
                    {
                        args.Display.DrawCurve(edgeGroup[j], edgeColors[j % edgeColors.Length], 4);
                    }
                }
            }

            // Letter dots appear only while the component is selected; edges are drawn regardless.
            if (this.Attributes != null && this.Attributes.Selected && _previewLetterPoints != null && _previewLetters != null)
            {
                for (int i = 0; i < _previewLetterPoints.Count; i++)
                {
                    var pts = _previewLetterPoints[i];
                    var ltrs = _previewLetters[i];
                    // Stops at the shorter list, so mismatched counts cannot index past either
                    // one.
                    for (int j = 0; j < pts.Count && j < ltrs.Count; j++)
                    {
                        var dot = new Rhino.Geometry.TextDot(ltrs[j], pts[j]);
                        args.Display.DrawDot(dot, System.Drawing.Color.Black, System.Drawing.Color.White, System.Drawing.Color.Black);
                    }
                }
            }
        }

        // ── Utilidades ────────────────────────────────────────────────────────

        /// <summary>Tolerancia absoluta del documento activo (fallback 0.001).</summary>
        private static double DocTolerance()
        {
            // Without an active document, 0.001 is used.
            return RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 0.001;
        }

        /// <summary>Tolerancia angular del documento activo (fallback 1°→radianes).</summary>
        private static double DocAngleTolerance()
        {
            // ModelAngleToleranceRadians is already in radians, matching the 1-degree fallback
            // converted by RhinoMath.ToRadians.
            return RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAngleToleranceRadians
                : RhinoMath.ToRadians(1.0);
        }

        /// <summary>
        /// Intenta extraer las esquinas de una polilínea cerrada.
        /// Devuelve false si la geometría no queda con entre 2 y 4 esquinas.
        /// Fusiona segmentos colineales contiguos antes de evaluar.
        /// </summary>
        private static bool TryGetSimplePolygonCorners(
            Curve crv,
            double tol,
            double angleToleranceRad,
            out List<Point3d> corners)
        {
            // corners stays null whenever false is returned.
            corners = null;
            if (crv == null || !crv.IsClosed) return false;

            // Segment starts become candidate corners: on a closed polyline, each vertex is the
            // start of exactly one segment.
            Curve[] segs = crv.DuplicateSegments();
            if (segs == null || segs.Length == 0) return false;

            // Filtrar segmentos degenerados (longitud ~ 0)
            segs = segs.Where(s => s != null && s.GetLength() > tol).ToArray();
            if (segs.Length == 0) return false;

            var breakpoints = segs.Select(s => s.PointAtStart).ToList();
            var isLinear    = segs.Select(s => s.IsLinear(tol)).ToList();

            int n = breakpoints.Count;
            var simplified = new List<int>();

            for (int i = 0; i < n; i++)
            {
                int prev = (i - 1 + n) % n;
                // A vertex is dropped only when both adjoining segments are straight and the turn
                // from the incoming chord to the outgoing chord is within the angle tolerance.
                // Example: a square whose bottom edge is split at its midpoint has five segments;
                // the midpoint has a turn of 0 and is dropped, leaving four corners.
                if (isLinear[prev] && isLinear[i])
                {
                    var prevDir = breakpoints[i] - breakpoints[prev];
                    var nextDir = breakpoints[(i + 1) % n] - breakpoints[i];
                    if (prevDir.Unitize() && nextDir.Unitize() &&
                        Vector3d.VectorAngle(prevDir, nextDir) <= angleToleranceRad)
                        continue;
                }
                simplified.Add(i);
            }

            // Only 2 to 4 corners are accepted: a triangle passes with three, while a pentagon
            // fails and falls back to the bounding rectangle. Starts of curved segments are never
            // merged away.
            if (simplified.Count < 2 || simplified.Count > 4) return false;
            corners = simplified.Select(i => breakpoints[i]).ToList();
            return true;
        }

        /// <summary>
        /// Best-candidate sampling: the first point is random on the curve, and each later point is
        /// the random candidate that lies farthest from all points already chosen. Parameters are
        /// drawn uniformly over the domain, not over arc length.
        /// </summary>
        private static List<Point3d> PopulateCurve(Curve curve, int count, int seed)
        {
            var points = new List<Point3d>();
            if (curve == null || count <= 0) return points;

            Random rnd      = new Random(seed);
            Interval domain = curve.Domain;

            Func<Point3d> getRandom = () =>
            {
                double t = domain.T0 + rnd.NextDouble() * (domain.T1 - domain.T0);
                return curve.PointAt(t);
            };

            // Spread distance reached by the previous point; MaxValue keeps the early-exit tests
            // from firing while the second point is chosen.
            double maxMinDist = double.MaxValue;

            for (int i = 1; i <= count; i++)
            {
                if (points.Count == 0)
                {
                    Point3d pt0 = getRandom();
                    if (!pt0.IsValid) break;
                    points.Add(pt0);
                    continue;
                }

                // At least 50 candidates; the square-root term only matters beyond 2500 points, so
                // with the 150 requested here each round draws up to 50.
                int sampleCount = Math.Max(50, (int)Math.Round(Math.Sqrt(i)));
                double bestDist = double.MinValue;
                Point3d bestPt  = Point3d.Unset;
                bool invalidSample = false;

                // After 25 candidates, a round ends once its best distance exceeds 95% of the
                // previous round's; the 50 and 100 thresholds only apply to rounds longer than
                // those counts.
                for (int s = 1; s <= sampleCount &&
                     (s <= 100 || bestDist <= maxMinDist * 0.9) &&
                     (s <= 50 || bestDist <= maxMinDist * 0.92) &&
                     (s <= 25 || bestDist <= maxMinDist * 0.95); s++)
                {
                    Point3d pt = getRandom();
                    if (!pt.IsValid) { invalidSample = true; break; }

                    double minDist = double.MaxValue;
                    for (int j = 0; j < points.Count; j++)
                    {
                        double d = pt.DistanceTo(points[j]);
                        if (d < minDist) minDist = d;
                    }
                    if (minDist == double.MaxValue) break;

                    if (minDist > bestDist)
                    {
                        bestDist = minDist;
                        bestPt   = pt;
                        // A candidate more than 1.25 times the previous spread is taken at once.
                        if (bestDist > maxMinDist * 1.25) break;
                    }
                }

                // An invalid curve evaluation ends sampling, so the list can be shorter than
                // count.
                if (invalidSample) break;
                maxMinDist = bestDist;
                points.Add(bestPt);
            }

            return points;
        }

        /// <summary>
        /// Returns indices into points of the convex hull in XY from Grasshopper's hull solver; the
        /// result is empty for fewer than two points or when the solver fails.
        /// </summary>
        private static List<int> ConvexHullIndices(List<Point3d> points)
        {
            var result = new List<int>();
            if (points == null || points.Count < 2) return result;

            Grasshopper.Kernel.Geometry.Node2List nodes =
                new Grasshopper.Kernel.Geometry.Node2List(points);
            List<int> hullIndices = new List<int>();
            if (!Grasshopper.Kernel.Geometry.ConvexHull.Solver.Compute(nodes, hullIndices))
                return result;

            return hullIndices;
        }

        private static List<Point3d> MinimumBoundingRectangle(List<Point3d> points)
        {
            var rectangle = new List<Point3d>();

            List<Point3d> hullPts = ConvexHullIndices(points)
                .Select(i => points[i]).ToList();
            if (hullPts == null || hullPts.Count < 3) return rectangle;

            List<Point2d> hullXY = hullPts.Select(p => new Point2d(p.X, p.Y)).ToList();
            int n = hullXY.Count;

            double minArea = double.MaxValue;
            List<Point2d> bestRect2d = null;

            // For each hull edge, the hull is projected onto that edge's direction and its
            // perpendicular; the extents give a rectangle flush with that edge, and the smallest
            // area wins. A minimum-area enclosing rectangle has one side on a hull edge, so
            // checking edges suffices. Example: for hull (0,0), (2,0), (2,1), (0,1), the first
            // edge gives p from 0 to 2 and q from 0 to 1, area 2.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Vector2d edge1 = hullXY[j] - hullXY[i];
                edge1.Unitize();
                Vector2d edge2 = new Vector2d(-edge1.Y, edge1.X);

                double minP = double.MaxValue, maxP = double.MinValue;
                double minQ = double.MaxValue, maxQ = double.MinValue;

                foreach (Point2d pt in hullXY)
                {
                    double p = pt.X * edge1.X + pt.Y * edge1.Y;
                    if (p < minP) minP = p;
                    if (p > maxP) maxP = p;
                    double q = pt.X * edge2.X + pt.Y * edge2.Y;
                    if (q < minQ) minQ = q;
                    if (q > maxQ) maxQ = q;
                }

                double w    = maxP - minP;
                double h    = maxQ - minQ;
                double area = w * h;

                if (area < minArea)
                {
                    minArea = area;
                    // Corners are rebuilt from the extents as p·edge1 + q·edge2, going around the
                    // rectangle; the first corner is appended again to close it.
                    bestRect2d = new List<Point2d>
                    {
                        new Point2d(minP * edge1.X + minQ * edge2.X, minP * edge1.Y + minQ * edge2.Y),
                        new Point2d(maxP * edge1.X + minQ * edge2.X, maxP * edge1.Y + minQ * edge2.Y),
                        new Point2d(maxP * edge1.X + maxQ * edge2.X, maxP * edge1.Y + maxQ * edge2.Y),
                        new Point2d(minP * edge1.X + maxQ * edge2.X, minP * edge1.Y + maxQ * edge2.Y),
                    };
                    bestRect2d.Add(bestRect2d[0]);
                }
            }

            if (bestRect2d == null) return rectangle;
            // Returned on the world XY plane at z = 0, whatever the input heights.
            return bestRect2d.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
        }

        private static List<Point3d> GetControlPoints(Curve curve)
        {
            var result = new List<Point3d>();
            NurbsCurve nurbs = curve.ToNurbsCurve();
            if (nurbs == null) return result;

            // Keeps control point locations only; weights are dropped.
            foreach (ControlPoint cp in nurbs.Points)
                result.Add(cp.Location);

            return result;
        }

        /// <summary>
        /// A linear scan that returns the first nearest point; an empty cloud returns
        /// Point3d.Unset.
        /// </summary>
        private static Point3d ClosestPointInCloud(Point3d pt, List<Point3d> cloud)
        {
            Point3d closest = Point3d.Unset;
            double  minDist = double.MaxValue;
            foreach (Point3d cpt in cloud)
            {
                double d = pt.DistanceTo(cpt);
                if (d < minDist) { minDist = d; closest = cpt; }
            }
            return closest;
        }

        // ── Geometría avanzada ────────────────────────────────────────────────

        private static Curve OffsetLoose(Curve curve, double distance)
        {
            // Moves each control point sideways by distance rather than calling a curve offset, so
            // the result keeps the original control-point count; a zero distance or a failed
            // conversion returns the input curve.
            if (distance == 0.0) return curve;

            Plane plane = Plane.WorldXY;

            NurbsCurve nurbsCrv = curve.ToNurbsCurve();
            if (nurbsCrv == null) return curve;

            // Offset directions come from the control polygon; a polygon whose total length is
            // under 2 units is left unmoved.
            Polyline cp = nurbsCrv.Points.ControlPolygon();
            if (cp == null || cp.Length < 2.0) return curve;

            bool periodic = nurbsCrv.IsPeriodic;

            for (int i = 0; i < nurbsCrv.Points.Count; i++)
            {
                int idx = i;
                // On periodic curves, the last Degree control points repeat the first ones, so
                // wrapping the index gives them the same offset as their twins.
                if (periodic) idx = idx % (nurbsCrv.Points.Count - nurbsCrv.Degree);

                Point3d newPoint = OffsetPoint2(cp, idx, distance, plane);
                double  weight   = nurbsCrv.Points[i].Weight;
                // Each point keeps its original weight.
                nurbsCrv.Points.SetPoint(i, newPoint, weight);
            }

            return nurbsCrv;
        }

        private static Point3d OffsetPoint2(Polyline cp, int idx, double distance, Plane plane)
        {
            bool   wrap = cp.IsClosed;
            Vector3d tan0 = Tangent0(cp, idx, wrap);
            Vector3d tan1 = Tangent1(cp, idx, wrap);

            // Angle between the incoming and outgoing directions: 0 on a straight run, π/2 at a
            // square corner, and π for a full reversal, where no side can be chosen and the point
            // stays put.
            double angle = Vector3d.VectorAngle(tan0, tan1);
            if (angle >= Math.PI) return cp[idx];

            // The sum of the two unit tangents points along the average direction; rotating it
            // -90° about Z gives the normal to the right of travel, so the sign of distance picks
            // the side.
            Vector3d vec = tan0 + tan1;
            vec.Transform(Transform.PlanarProjection(plane));
            vec.Rotate(-Math.PI / 2, plane.ZAxis);
            if (!vec.Unitize()) return cp[idx];

            // Miter scaling keeps both adjoining edges exactly distance away. At a square corner
            // the angle is π/2 and cos(π/4) ≈ 0.707, so a distance of -1.1 moves the point about
            // 1.556 along the bisector.
            double dist = distance / Math.Cos(0.5 * angle);
            Vector3d offset = vec * dist;
            return cp[idx] + offset;
        }

        private static Vector3d Tangent0(Polyline cp, int idx, bool wrap)
        {
            // Walks backward from idx to the first point that differs from cp[idx] and returns the
            // unit direction into idx. On an open polygon, running past the start falls back to
            // the outgoing direction. On a closed polygon, it wraps using Count - 1 because the
            // last point repeats the first, and it returns Unset if it comes back to idx.
            for (int i = idx - 1; i > int.MinValue; i--)
            {
                int j = i;
                if (j < 0)
                {
                    if (!wrap) return Tangent1(cp, idx, false);
                    j += cp.Count - 1;
                }
                if (j == idx) return Vector3d.Unset;
                Vector3d tan = cp[idx] - cp[j];
                if (tan.Unitize()) return tan;
            }
            return Vector3d.Unset;
        }

        private static Vector3d Tangent1(Polyline cp, int idx, bool wrap)
        {
            // Mirror of Tangent0: walks forward to the first distinct point and returns the unit
            // direction out of idx, falling back to Tangent0 past the end of an open polygon.
            for (int i = idx + 1; i < int.MaxValue; i++)
            {
                int j = i;
                if (j >= cp.Count)
                {
                    if (!wrap) return Tangent0(cp, idx, false);
                    j -= cp.Count - 1;
                }
                if (j == idx) return Vector3d.Unset;
                Vector3d tan = cp[j] - cp[idx];
                if (tan.Unitize()) return tan;
            }
            return Vector3d.Unset;
        }

        private static void GetSelfIntersections(Curve curve, double tol,
            out List<Point3d> pts, out List<double> paramsA)
        {
            pts      = new List<Point3d>();
            paramsA  = new List<double>();

            // Events from Intersection.CurveSelf; only PointA and ParameterA are kept.
            Rhino.Geometry.Intersect.CurveIntersections selfIntersections =
                Rhino.Geometry.Intersect.Intersection.CurveSelf(curve, tol);

            if (selfIntersections != null)
            {
                foreach (Rhino.Geometry.Intersect.IntersectionEvent xought in selfIntersections)
                {
                    pts.Add(xought.PointA);
                    paramsA.Add(xought.ParameterA);
                }
            }

            // Fallback when CurveSelf finds nothing: the curve is intersected with itself, and the
            // first curve's parameters are kept.
            if (pts.Count == 0)
            {
                List<Point3d> ptsO;
                List<double>  taO, tbO;
                CurveXCurve(curve, curve, tol, out ptsO, out taO, out tbO);
                pts     = ptsO;
                paramsA = taO;
            }
        }

        private static void CurveXCurve(Curve a, Curve b, double tol,
            out List<Point3d> pts, out List<double> ta, out List<double> tb)
        {
            pts = new List<Point3d>();
            ta  = new List<double>();
            tb  = new List<double>();

            if (a == null || b == null) return;

            // Overlaps are detected with five times the point tolerance.
            double overlapTolerance = 5.0 * tol;
            Rhino.Geometry.Intersect.CurveIntersections ccx =
                Rhino.Geometry.Intersect.Intersection.CurveCurve(a, b, tol, overlapTolerance);

            if (ccx == null) return;

            foreach (Rhino.Geometry.Intersect.IntersectionEvent x in ccx)
            {
                // Each event records the midpoint of its two hit points and the start of its
                // overlap intervals; overlap events add a second entry for their end, so an
                // overlap yields two parameters.
                pts.Add(0.5 * (x.PointA + x.PointB));
                ta.Add(x.OverlapA.T0);
                tb.Add(x.OverlapB.T0);

                if (x.IsOverlap)
                {
                    pts.Add(0.5 * (x.PointA2 + x.PointB2));
                    ta.Add(x.OverlapA.T1);
                    tb.Add(x.OverlapB.T1);
                }
            }
        }

        private static Curve[] Shatter(Curve crv, List<double> ts)
        {
            // Returns null rather than an empty array when no parameter is given or none falls
            // within the domain; callers treat null as failure.
            if (crv == null || ts == null || ts.Count == 0) return null;

            Interval domain = crv.Domain;
            var validParams = ts.Where(t => t >= domain.Min && t <= domain.Max).ToList();
            if (validParams.Count == 0) return null;

            return crv.Split(validParams);
        }

        private static Curve GetBrepBoundaryCurve(Brep brep)
        {
            // Passing true requests naked edges only, the edges that bound the surface.
            Curve[] edges = brep.DuplicateEdgeCurves(true);
            if (edges == null || edges.Length == 0) return null;

            Curve[] joined = Curve.JoinCurves(edges, DocTolerance());
            // If the edges join into several curves, only the first is used.
            return (joined != null && joined.Length > 0) ? joined[0] : null;
        }

        /// <summary>
        /// Fixed identifier that Grasshopper uses to recognize this component in saved definitions;
        /// changing it breaks existing definitions.
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("9a997a8f-1675-4fe2-be3e-eede78faf277");
    }
}
