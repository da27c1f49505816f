using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Collections;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;

namespace StreetDataInsight
{
    /// <summary>
    /// Fits a surface over the inputs by dropping a grid from the top face of their combined box
    /// along the plane normal, then trims it with the inputs' edges. Only fragments that a ray from
    /// an input centroid reaches are kept.
    /// </summary>
    public class Drape : GH_Component
    {
        public Drape()
          : base("Analysis | Drape", "Drape",
            "Projects a drape surface over a set of geometries along a plane direction.",
            "StreetDataInsight", "09 | Analysis")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Breps", "B", "Breps to drape over.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "Pln", "Projection plane.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddIntegerParameter("UV", "UV", "Grid divisions in UV.", GH_ParamAccess.item, 10);
            pManager.AddBooleanParameter("Run", "Run", "Set to True to execute the drape operation.", GH_ParamAccess.item, false);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Trimmed", "Trim", "Trimmed drape surface fitted to geometry.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Untrimmed", "Untrim", "Untrimmed drape surface.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- read inputs ---
            List<IGH_GeometricGoo> geometryList = new List<IGH_GeometricGoo>();
            Plane plane = Plane.WorldXY;
            int spacing = 10;
            bool run = false;

            // Breps is optional, so an empty input returns here quietly, with no warning.
            if (!DA.GetDataList(0, geometryList)) return;
            DA.GetData(1, ref plane);
            DA.GetData(2, ref spacing);
            DA.GetData(3, ref run);

            if (!run) return;

            // --- convert inputs to Brep list ---
            var geometryConcurrent = new ConcurrentBag<Brep>();
            // The bag does not keep input order, so the order of geometry, and of everything
            // derived from it, can differ between runs. Any type other than Brep or Surface is
            // dropped. Extrusion derives from Surface, so it takes the second branch.
            Parallel.ForEach(geometryList, goo =>
            {
                GeometryBase gb = null;
                if (!goo.CastTo(out gb)) return;

                if (gb is Brep brep) geometryConcurrent.Add(brep);
                else if (gb is Surface extrusion)
                {
                    Brep newBrep = extrusion.ToBrep();
                    if (newBrep != null) geometryConcurrent.Add(newBrep);
                }
            });
            List<Brep> geometry = geometryConcurrent.ToList();

            if (geometry.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid Brep geometry found in input.");
                return;
            }

            // Falls back to 0.01 when no document is open.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            // --- compute combined bounding box of all inputs relative to plane ---
            var combinedBBox = BoundingBox.Empty;
            foreach (var brep in geometry)
            {
                // The box is in plane coordinates, which is why it is rebuilt as Box(plane,
                // combinedBBox) and not used as a world box.
                var bbox = brep.GetBoundingBox(plane);
                combinedBBox = BoundingBox.Union(combinedBBox, bbox);
            }

            // --- get 8 corners and faces of combined bounding box ---
            Point3d[] corners = new Box(plane, combinedBBox).GetCorners();
            var boundingBrepFaces = new Box(plane, combinedBBox).ToBrep().Faces;

            // --- pick the lowest corner (target plane origin) and the highest face (grid source) ---
            Point3d planeOrigin = plane.Origin;
            Vector3d planeNormal = plane.ZAxis;

            // This is the corner with the least height along the normal. All four bottom corners
            // tie, and any of them gives the same target plane.
            Point3d farOffsetPlane = corners
                .OrderBy(p => (p - planeOrigin) * planeNormal)
                .First();

            // The face whose center is highest along the normal is the top of the box, and the
            // grid starts there.
            BrepFace closePlaneFace = boundingBrepFaces
                .OrderByDescending(f => (f.GetBoundingBox(true).Center - planeOrigin) * planeNormal)
                .First();
            Surface highestSrf = closePlaneFace.UnderlyingSurface().Duplicate() as Surface;

            // --- pick the lowest BBox face as project-to base surface ---
            var noOffsetPlaneFace = boundingBrepFaces
                .OrderBy(f => (f.GetBoundingBox(true).Center - planeOrigin) * planeNormal)
                .First();
            Surface noOffsetPlaneSrf = noOffsetPlaneFace.UnderlyingSurface().Duplicate() as Surface;
            // Added as a catch surface, so rays that miss every input still land on the box
            // bottom.
            Brep noOffsetPlaneBrep = noOffsetPlaneSrf.ToBrep();

            // --- build open UV grid over the highest BBox face ---
            Interval domainU = highestSrf.Domain(0);
            Interval domainV = highestSrf.Domain(1);

            // Assumes spacing is at least 1, because it divides each grid step. For example,
            // spacing 10 gives 11 × 11 = 121 points.
            int gridCount = spacing + 1;
            Point3d[] gridPoints = new Point3d[gridCount * gridCount];

            // Row i follows v and column j follows u at index i*gridCount+j. Each task writes only
            // its own row, so no locking is needed.
            Parallel.For(0, gridCount, i =>
            {
                double v = domainV.ParameterAt((double)i / (double)spacing);
                for (int j = 0; j < gridCount; j++)
                {
                    double u = domainU.ParameterAt((double)j / (double)spacing);
                    gridPoints[i * gridCount + j] = highestSrf.PointAt(u, v);
                }
            });

            // --- project grid points downward onto the input geometry and noOffsetPlaneBrep along plane direction ---
            Vector3d projDir = -planeNormal;
            // One grid point can produce several hits. projIndices maps each hit back to its index
            // in gridPoints.
            var projected = Intersection.ProjectPointsToBrepsEx(
                new List<Brep>(geometry) { noOffsetPlaneBrep },
                gridPoints,
                projDir,
                tol,
                out int[] projIndices);

            Point3d[] projectedPoints = new Point3d[gridCount * gridCount];
            bool[] hasResult = new bool[gridCount * gridCount];

            // A downward ray's first contact is the hit with the greatest height, so that one is
            // kept. Groups have distinct keys, so the parallel writes never collide.
            if (projected != null && projected.Length > 0)
            {
                // --- group by source index, pick candidate furthest above ZAxis ---
                Parallel.ForEach(
                    projected.Select((pt, k) => (Point: pt, SrcIndex: projIndices[k]))
                             .GroupBy(x => x.SrcIndex),
                    group =>
                    {
                        int srcIdx = group.Key;
                        Point3d best = group.OrderByDescending(x => (x.Point - planeOrigin) * planeNormal)
                                            .First().Point;
                        projectedPoints[srcIdx] = best;
                        hasResult[srcIdx] = true;
                    });
            }

            // --- fill with closest point on the base surface for non-projected grid points ---
            for (int k = 0; k < projectedPoints.Length; k++)
            {
                // Every slot must be filled, because CreateFromPoints needs the full gridCount²
                // grid.
                if (!hasResult[k])
                {
                    noOffsetPlaneSrf.ClosestPoint(gridPoints[k], out double u, out double v);
                    projectedPoints[k] = noOffsetPlaneSrf.PointAt(u, v);
                }
            }

            // --- fit NURBS surface through projected points ---
            int degU = Math.Min(3, gridCount - 1);
            int degV = Math.Min(3, gridCount - 1);

            NurbsSurface nurbsSurface = NurbsSurface.CreateFromPoints(
                projectedPoints, gridCount, gridCount, degU, degV);

            if (nurbsSurface == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "SurfaceFromPoints failed. Check that projected points form a valid grid.");
                return;
            }

            // --- derive Brep from surface ---
            Brep geoSrf = nurbsSurface.ToBrep();

            // --- extract boundary edges from input Breps for use as split curves ---
            List<Curve> boundingCurves = new List<Curve>();
            foreach (var brep in geometry)
            {
                foreach (var edge in brep.Edges)
                {
                    boundingCurves.Add(edge.EdgeCurve.DuplicateCurve());
                }
            }

            // Joining edge chains lets CreateRegionUnion find closed loops.
            Curve[] joinedCurves = Curve.JoinCurves(boundingCurves, tol);

            // --- project edge curves onto the target plane along the projection direction ---
            Plane targetPlane = new Plane(farOffsetPlane, plane.XAxis, plane.YAxis);

            // targetPlane's Z equals plane.ZAxis and projDir is its reverse. IsParallelTo then
            // returns -1, so this is a plain planar projection.
            Transform projectAlongXForm = BuildProjectAlongTransform(targetPlane, projDir);

            var projectedEdgesBag = new ConcurrentBag<Curve>();
            Parallel.ForEach(joinedCurves, crv =>
            {
                Curve dup = crv.DuplicateCurve();
                dup.Transform(projectAlongXForm);
                projectedEdgesBag.Add(dup);
            });
            List<Curve> projectedEdges = projectedEdgesBag.ToList();

            // --- separate closed curves to build a planar union region ---
            Curve[] regionUnion = CreateRegionUnion(projectedEdges, targetPlane, tol);

            // Fall back to raw edges if no closed curves were found
            if (regionUnion == null || regionUnion.Length == 0)
            {
                // The raw edges may be open, and the split below must cope with them.
                regionUnion = projectedEdges.ToArray();
            }

            // --- project each boundary loop back onto the drape surface ---
            var contourBag = new ConcurrentBag<Curve>();
            Parallel.ForEach(regionUnion, contour =>
            {
                Curve[] projected_ = Curve.ProjectToBrep(contour, geoSrf, projDir, tol);
                if (projected_ != null)
                {
                    foreach (var pc in projected_) contourBag.Add(pc);
                }
            });
            List<Curve> draped = contourBag.ToList();

            // If the projected curves cut nothing, this may be empty and the untrimmed surface is
            // output instead.
            Brep[] splitResults = geoSrf.Split(draped, tol);

            if (splitResults == null || splitResults.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "SurfaceSplit produced no results. Outputting untrimmed surface.");
                DA.SetDataList(0, new List<Brep> { geoSrf });
                DA.SetData(1, geoSrf);
                return;
            }

            // --- compute area-weighted centroids of all input Breps ---
            var refCentersBag = new ConcurrentBag<Point3d>();
            Parallel.ForEach(geometry, brep =>
            {
                var amp = AreaMassProperties.Compute(brep);
                if (amp != null) refCentersBag.Add(amp.Centroid);
            });
            List<Point3d> refCenters = refCentersBag.ToList();

            if (refCenters.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Could not compute area of any input geometry. Returning largest fragment.");
                Brep largest = splitResults
                    .OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0.0)
                    .First();
                DA.SetDataList(0, new List<Brep> { largest });
                DA.SetData(1, geoSrf);
                return;
            }

            // --- for each reference centroid, cast a LONG line far enough to always
            //     cross the fragment, regardless of whether it overshoots ---
            // Compute the bounding box of all split results so the ray length
            // can be derived from it
            var splitBox = BoundingBox.Empty;
            // BoundingBox is a struct, and Union changes this local in place.
            foreach (var b in splitResults) splitBox.Union(b.GetBoundingBox(false));

            ConcurrentBag<int> claimedIndices = new ConcurrentBag<int>();

            Parallel.ForEach(refCenters, refPt =>
            {
                // Ray length: distance from the reference center to the furthest box corner plus 10%.
                Point3d fartherBoundaryPoint = splitBox.FurthestPoint(refPt);
                // This reaches 10% past the farthest box corner, so the ray clears every fragment.
                // A distance of 50 gives 55.
                double targetDist = 1.1*refPt.DistanceTo(fartherBoundaryPoint);

                // Build a long centerPoint ray
                Line centerPoint = new Line(refPt, planeNormal * targetDist);

                int closestIdx = -1;
                double closestDist = double.MaxValue;

                // Each centroid claims at most one fragment: the one with the nearest hit.
                for (int i = 0; i < splitResults.Length; i++)
                {
                    var frag = splitResults[i];

                    // Use actual intersection hits, not bounding box
                    Point3d[] hits;
                    if (Intersection.CurveBrep(
                            centerPoint.ToNurbsCurve(), frag, tol,
                            out Curve[] overlaps, out hits)
                        && hits != null && hits.Length > 0)
                    {
                        foreach (var hit in hits)
                        {
                            double d = refPt.DistanceTo(hit);
                            if (d < closestDist)
                            {
                                closestDist = d;
                                closestIdx = i;
                            }
                        }
                    }
                }

                // Several centroids can claim the same fragment, and Distinct below removes the
                // repeats. The output order follows the bag, not splitResults.
                if (closestIdx >= 0) claimedIndices.Add(closestIdx);
            });

            List<Brep> keptBreps = claimedIndices
                .Distinct()
                .Select(i => splitResults[i])
                .ToList();

            if (keptBreps.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No fragment matched any input centroid. Returning largest fragment.");
                // A fragment with no computable area counts as 0.
                keptBreps.Add(splitResults
                    .OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0.0)
                    .First());
            }

            DA.SetDataList(0, keptBreps);
            DA.SetData(1, geoSrf);
        }

        /// <summary>
        /// Filters input curves to closed loops on the given plane and returns their boolean union.
        /// Returns null if no curve qualifies so the caller can fall back to raw edges.
        /// </summary>
        private static Curve[] CreateRegionUnion(
    List<Curve> curves, Plane plane, double tol)
        {
            var filtered = new List<Curve>();

            // Build a planar projection transform from the 3D world to the 2D plane
            Transform worldToPlane = Transform.PlanarProjection(plane);

            foreach (var curve in curves)
            {
                // Open curves cannot bound a region. Only open input therefore makes this return
                // null.
                if (!curve.IsClosed) continue;

                if (curve.IsPlanar())
                {
                    // A NURBS curve lies inside the hull of its control points. If every control
                    // point is on the plane, the whole curve is too.
                    Polyline polyline = curve.ToNurbsCurve().Points.ControlPolygon();
                    bool allPointsOnPlane = true;

                    foreach (var point in polyline)
                    {
                        if (Math.Abs(plane.DistanceTo(point)) > tol)
                        {
                            allPointsOnPlane = false;
                            break;
                        }
                    }

                    if (allPointsOnPlane)
                    {
                        // Already in the correct plane — keep as-is and skip the dup+transform
                        filtered.Add(curve);
                        continue;
                    }
                }

                // Closed curve off the plane — project it onto the plane before keeping
                Curve flat = curve.DuplicateCurve();
                // This flattens the curve along the plane normal.
                flat.Transform(worldToPlane);
                if (flat.IsValid) filtered.Add(flat);
            }

            // Remove degenerate curves (zero area)
            for (int i = filtered.Count - 1; i >= 0; i--)
            {
                var amp = AreaMassProperties.Compute(filtered[i]);
                if (amp == null) { filtered.RemoveAt(i); continue; }

                // A loop whose area is within its error estimate counts as degenerate. Iterating
                // backwards keeps RemoveAt from skipping entries.
                double signedArea = Math.Abs(amp.Area) - Math.Abs(amp.AreaError);
                if (signedArea <= 0)
                    filtered.RemoveAt(i);
            }

            if (filtered.Count == 0) return null;
            if (filtered.Count == 1) return filtered.ToArray();

            // This may return null or empty. The caller treats both like null and falls back to
            // raw edges.
            return Curve.CreateBooleanUnion(filtered, tol);
        }

        /// <summary>
        /// Builds the same projection transform used internally by
        /// <see cref="Curve.ProjectAlong(Curve, Vector3d, Transform)"/> for the given
        /// target plane and projection direction.
        /// Returns Identity if the vectors are perpendicular within tolerance,
        /// and a plain planar projection if they are parallel.
        /// </summary>
        private Transform BuildProjectAlongTransform(Plane targetPlane, Vector3d direction)
        {
            // The angle tolerance is 0.01 degrees.
            double tol = RhinoMath.ToRadians(0.01);
            Vector3d zAxis = targetPlane.ZAxis;

            // A direction lying in the target plane cannot project onto it, so the curves are left
            // unchanged.
            if (zAxis.IsPerpendicularTo(direction, tol))
                return Transform.Identity;

            // Returns 1 or -1 for parallel or opposite vectors and 0 otherwise, so both
            // orientations give a straight projection.
            if (zAxis.IsParallelTo(direction, tol) != 0)
                return Transform.PlanarProjection(targetPlane);

            Plane projectPlane = new Plane(targetPlane.Origin, -direction);

            Vector3d zAxis1 = targetPlane.ZAxis;
            Vector3d zAxis2 = projectPlane.ZAxis;
            double normalAngle = Vector3d.VectorAngle(zAxis1, zAxis2);

            // The intersection line is the hinge between the two planes.
            if (!Intersection.PlanePlane(targetPlane, projectPlane, out Line angleLine))
                return Transform.Identity;

            Plane distortedPlane = targetPlane;
            distortedPlane.XAxis = angleLine.UnitTangent;
            // Y lies in the target plane, at right angles to the hinge, which is the direction an
            // oblique projection stretches.
            distortedPlane.YAxis = Vector3d.CrossProduct(distortedPlane.XAxis, distortedPlane.ZAxis);

            // This equals cos(normalAngle). At 60° it is 0.5, which doubles lengths across the
            // hinge.
            double sin = Math.Sin((Math.PI / 2.0) - normalAngle);

            if (Math.Abs(sin) < 1e-32)
                return Transform.Identity;

            double num = 1.0 / sin;

            Transform planeProjection = Transform.PlanarProjection(projectPlane);
            Transform alignPlanes = Transform.Rotation(zAxis2, zAxis1, targetPlane.Origin);

            // Applied right to left: project onto projectPlane, rotate it onto the target plane
            // about its origin, then stretch across the hinge.
            return Transform.Scale(distortedPlane, 1.0, num, 1.0) * alignPlanes * planeProjection;
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Properties.Resources.Drape;
        public override Guid ComponentGuid => new Guid("298C9B54-1F64-47CB-86F3-F5B8A48528C7");
    }
}
