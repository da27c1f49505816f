using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace StreetDataInsight
{
    // =====================================================================
    //  NodeFinder — shared node-finding algorithm.
    //
    //  Step 1: explode the street curves to their sub-curve elements
    //  (lines, arcs and smooth pieces) and collect their end vertices into
    //  a cloud of distinct candidate points.
    //
    //  Step 2: scale the query point up and pick the two vertices closest
    //  to it.
    //
    //  Step 3: intersect a small circle around the closest vertex with every
    //  scaled street curve, and scale the hits back down.
    //
    //  If no hit is found, null is returned.
    // =====================================================================

    internal static class NodeFinder
    {
        internal const double DefaultScaleFactor = 1000.0;
        internal const int    DefaultScaleSteps   = 3;
        internal const double DefaultCircleRadius = 0.03;

        // ---------- Vertex explosion ----------

        /// <summary>
        /// Explode a curve (Line, Polyline, Arc, Nurbs, PolyCurve) into a list
        /// of individual segment curves and return the ordered list of their
        /// endpoints. For a polyline with N segments this is N+1 points; for
        /// an arc it is 2.
        /// </summary>
        internal static List<Point3d> ExplodeToVertices(Curve curve)
        {
            var segments = new List<Curve>();
            // Recursive variant: PolyCurve.Explode then recurse on its
            // sub-curves so nested hierarchies are flattened to primitive elements.
            CurveSegments(segments, curve, recursive: true);

            // Start of the first segment, then the end of every segment.
            var vertices = new List<Point3d>();
            if (segments.Count == 0) return vertices;

            vertices.Add(segments[0].PointAtStart);
            foreach (var seg in segments)
            {
                vertices.Add(seg.PointAtEnd);
            }
            return vertices;
        }

        private static bool CurveSegments(List<Curve> list, Curve? curve, bool recursive)
        {
            if (curve is null) return false;

            if (curve is PolyCurve poly)
            {
                if (recursive) poly.RemoveNesting();
                Curve[]? subParts = poly.Explode();
                if (subParts is null || subParts.Length == 0) return false;

                if (recursive)
                {
                    foreach (Curve c in subParts) CurveSegments(list, c, recursive);
                }
                else
                {
                    list.AddRange(subParts);
                }
                return true;
            }

            if (curve is PolylineCurve polyline)
            {
                for (int i = 0; i < polyline.PointCount - 1; i++)
                {
                    list.Add(new LineCurve(polyline.Point(i), polyline.Point(i + 1)));
                }
                return true;
            }

            if (curve.TryGetPolyline(out Polyline pline))
            {
                for (int i = 0; i < pline.Count - 1; i++)
                {
                    list.Add(new LineCurve(pline[i], pline[i + 1]));
                }
                return true;
            }

            if (curve is LineCurve lineCurve)
            {
                list.Add(lineCurve.DuplicateCurve());
                return true;
            }

            if (curve is ArcCurve arc)
            {
                list.Add(arc.DuplicateCurve());
                return true;
            }

            return CurveSegmentsNurbs(list, curve.ToNurbsCurve());
        }

        /// Splits the curve at its C1 (tangent) discontinuities; when no piece
        /// results, the whole curve is added.
        private static bool CurveSegmentsNurbs(List<Curve> list, NurbsCurve? nurbs)
        {
            int initial = list.Count;
            if (nurbs is null) return false;

            double segStart = nurbs.Domain.Min;
            double segEnd   = nurbs.Domain.Max;
            double discontAt;

            while (nurbs.GetNextDiscontinuity(
                    Continuity.C1_locus_continuous, segStart, segEnd, out discontAt))
            {
                var piece = new Interval(segStart, discontAt);
                segStart = discontAt;
                if (piece.Length < 1.0e-16) continue;

                Curve? trimmed = nurbs.Trim(piece);
                if (trimmed is not null && trimmed.IsValid)
                {
                    list.Add(trimmed);
                }
            }

            var tail = new Interval(segStart, segEnd);
            if (tail.Length > 1.0e-16)
            {
                Curve? trimmedTail = nurbs.Trim(tail);
                if (trimmedTail is not null && trimmedTail.IsValid)
                {
                    list.Add(trimmedTail);
                }
            }

            if (list.Count == initial) list.Add(nurbs);
            return true;
        }

        // ---------- Vertex cloud ----------

        /// All distinct vertices from every supplied curve (scaled coordinates).
        internal static List<Point3d> BuildVertexCloud(IEnumerable<Curve> scaledCurves)
        {
            var seen = new HashSet<Point3d>();  // exact-coordinate dedup
            var cloud = new List<Point3d>();
            foreach (var c in scaledCurves)
            {
                if (c is null) continue;
                foreach (var v in ExplodeToVertices(c))
                {
                    if (seen.Add(v)) cloud.Add(v);
                }
            }
            return cloud;
        }

        /// k closest by Euclidean distance, ordered nearest-first.
        internal static List<Point3d> ClosestPoints(Point3d point, List<Point3d> cloud, int count)
        {
            return cloud
                .OrderBy(p => point.DistanceTo(p))
                .Take(count)
                .ToList();
        }

        // ---------- Circle / curve intersection ----------

        /// Collects the midpoint of PointA and PointB of each intersection
        /// event, plus the second pair's midpoint for overlaps.
        internal static List<Point3d> CurveCurveIntersectionPoints(
            Curve? a, Curve? b,
            double tolerance, double overlapTolerance)
        {
            var points = new List<Point3d>();
            if (a is null || b is null) return points;

            Rhino.Geometry.Intersect.CurveIntersections? xs =
                Rhino.Geometry.Intersect.Intersection.CurveCurve(
                    a, b, tolerance, overlapTolerance);
            if (xs is null) return points;

            foreach (Rhino.Geometry.Intersect.IntersectionEvent xing in xs)
            {
                points.Add(0.5 * (xing.PointA + xing.PointB));
                if (xing.IsOverlap)
                {
                    points.Add(0.5 * (xing.PointA2 + xing.PointB2));
                }
            }
            return points;
        }

        // ---------- Core algorithm ----------

        internal struct NodeResult
        {
            public Point3d NodePoint;
            public double ReferenceLength;               // ||p1 - p0|| scaled back down
            public List<Point3d> SpokeTargets;            // all intersection hits (scaled back down)
        }

        /// <summary>
        /// Compute the node association for a query point:
        ///   1. Scale the query point up and find the two closest vertices.
        ///   2. Place a small circle at the closest vertex and intersect it
        ///      with every scaled street curve.
        ///   3. Return the closest vertex, the distance between the two
        ///      closest vertices and all hits, each scaled back down.
        /// Returns null when fewer than two vertices exist or no hit is found.
        /// </summary>
        internal static NodeResult? FindNode(
            Point3d queryPoint,
            List<Point3d> vertexCloud,
            List<Curve> streetsScaled,
            Point3d scaleCenter,
            double tolerance,
            double overlapTolerance,
            double scaleFactor = DefaultScaleFactor,
            int scaleSteps = DefaultScaleSteps,
            double circleRadius = DefaultCircleRadius)
        {
            if (vertexCloud is null || vertexCloud.Count < 2)
                return null;

            // ---- 1. Two closest vertices ----
            var queryScaled = GeoUtils.ScaleProgressive(
                queryPoint, scaleCenter, scaleFactor, scaleSteps);

            List<Point3d> twoClosest = ClosestPoints(queryScaled, vertexCloud, 2);
            if (twoClosest.Count < 2) return null;

            Point3d p0 = twoClosest[0];
            Point3d p1 = twoClosest[1];

            // Reference length = scaled distance between the two vertices.
            double referenceLength = twoClosest[0].DistanceTo(p1);


            // ---- 2. Circle at the closest vertex ----
            //   The closest vertex and the reference length are scaled back
            //   down; the circle is intersected with the scaled streets.
            double inverseFactor = 1.0 / scaleFactor;
            Point3d queryDown = GeoUtils.ScaleProgressive(
                p0, scaleCenter, inverseFactor, scaleSteps);
            double referenceLengthDown = referenceLength * inverseFactor;

            var circlePreview = new ArcCurve(new Circle(p0, circleRadius));
            var hits = new List<Point3d>();

            foreach (Curve street in streetsScaled)
            {
                hits.AddRange(CurveCurveIntersectionPoints(
                    circlePreview, street, tolerance, overlapTolerance));
            }

            if (hits.Count == 0) return null;

            // ---- 3. Scale the hits back down ----
            List<Point3d> hitsWorld = hits.Select(p =>
                GeoUtils.ScaleProgressive(p, scaleCenter, inverseFactor, scaleSteps)
            ).ToList();

            return new NodeResult
            {
                NodePoint = queryDown,
                ReferenceLength = referenceLengthDown,
                SpokeTargets = hitsWorld,
            };
        }
    }
}
