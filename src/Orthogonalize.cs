/*
 * Turns each face of the input Breps into a planar polygon whose edges are snapped to two
 * perpendicular directions, and outputs one rebuilt planar surface and one construction plane per
 * face. SolveInstance hands every face to ProcessFace, which builds a plane from the face normal
 * and the up axis, takes one corner per outer-loop edge and flattens the corners to 2D plane
 * coordinates. Orthogonalize2D sorts the 2D segments into four direction codes with
 * CalculateSegmentAngles and rotates the polygon by the median deviation. It then averages the
 * shared coordinate along each run of same-direction segments and rotates back. The points are
 * lifted to 3D, closed, simplified and made into a planar Brep, and EvalPlane builds the output
 * plane near that surface's centroid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    /// <summary>
    /// Orthogonalize – takes Brep faces, detects non-orthogonal segments and corrects angles
    /// to be snapped to exact 90° creating square/rectangular geometry.
    /// </summary>
    public class Orthogonalize : GH_Component
    {
        public Orthogonalize()
      : base("Analysis | Orthogonalize", "Orthogonalize",
          "Orthogonalizes shape polygons from Brep surfaces.", "StreetDataInsight", "09 | Analysis")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "B", "Breps to orthogonalize.", GH_ParamAccess.list);
            // Angle reaches CalculateSegmentAngles as maxAngleChange, where 45 minus it sets how
            // far the direction sectors shift after each segment; the default 35 gives a 10°
            // shift.
            pManager.AddNumberParameter("Angle", "Angle", "Maximum angle deviation (degrees) for a segment to be considered a continuation of the same direction.", GH_ParamAccess.item, 35.0);
            // Skew is compared with each segment's angle modulo 90 in Orthogonalize2D; segments
            // strictly inside (45 − Skew, 45 + Skew) are not aligned, so 0 leaves the band empty.
            pManager.AddNumberParameter("Skew", "Skew", "Tolerance (degrees) to preserve intentional oblique walls (~45 degrees). 0 = orthogonalize everything.", GH_ParamAccess.item, 0.0);
            pManager.AddVectorParameter("UpAxis", "UpAx", "World up direction used to orient the construction planes.", GH_ParamAccess.item,
                new Vector3d(0, 0, 1));
            // UpRight is passed as the straighten flag to ProcessFace and EvalPlane, giving a
            // vertical plane whose Y axis is UpAxis instead of a plane lying in the face.
            pManager.AddBooleanParameter("UpRight", "UpR", "If true, builds an upright plane useful for vertical facades.", GH_ParamAccess.item, false);
            // With no Breps connected GetDataList returns false and SolveInstance exits before
            // setting outputs, so both outputs stay empty.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "B", "Orthogonalized planar surface per face.", GH_ParamAccess.list);
            // Planes are added together with their surfaces, so both outputs share the same order
            // and count.
            pManager.AddPlaneParameter("Planes", "Pln", "Aligned construction plane per face (affected by Straighten toggle).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var breps = new List<Brep>();
            double angle = 35.0;
            double skewTol = 0.0;
            var upAxis = new Vector3d(0, 0, 1);
            bool upRight = false;

            if (!DA.GetDataList(0, breps)) return;
            DA.GetData(1, ref angle);
            DA.GetData(2, ref skewTol);
            DA.GetData(3, ref upAxis);
            DA.GetData(4, ref upRight);

            // Unitized so the projections in ProcessFace and EvalPlane, which scale upAxis by its
            // dot product with the normal, remove exactly the upward component.
            upAxis.Unitize();

            // Tolerances come from the active Rhino document and fall back to 0.01 (the angle one
            // in radians) when no document is open; both feed curve simplification, and the first
            // also feeds planar Brep creation.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            double angTol = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? 0.01;

            var allBreps = new List<Brep>();
            var allPlanes = new List<Plane>();

            foreach (var brep in breps)
            {
                if (brep is null) continue;

                foreach (var face in brep.Faces)
                {
                    // Returns the orthogonalized corners in 3D, or null when the face can't be
                    // evaluated or has fewer than three corners; the out plane is not used here
                    // because the Planes output is evaluated on the rebuilt surface.
                    var box = ProcessFace(face, upAxis, upRight, angle, skewTol, out Plane alignedPlane);
                    if (box == null || box.Count < 3) continue;

                    // Close polygon
                    var closedBox = new List<Point3d>(box) { box[0] };

                    // Convert list of 3D points to polyline/curve
                    Curve poly = new Polyline(closedBox).ToNurbsCurve();

                    // Attempt to clean up curve before making a planar brep
                    var simplified = poly.Simplify(CurveSimplifyOptions.All, tol, angTol);
                    // Simplify returns null when it can't simplify the curve, and the unsimplified
                    // curve is kept in that case.
                    if (simplified != null) poly = simplified;

                    // A face whose curve yields no planar Brep adds neither a Brep nor a Plane;
                    // when several Breps come back only the first is kept.
                    Brep[] resultBreps = Brep.CreatePlanarBreps(poly, tol);
                    if (resultBreps != null && resultBreps.Length > 0)
                    {
                        var resBrep = resultBreps[0];
                        allBreps.Add(resBrep);

                        // Plane evaluated on the resulting face
                        allPlanes.Add(EvalPlane(resBrep.Faces[0], upAxis, upRight));
                    }
                }
            }

            DA.SetDataList(0, allBreps);
            DA.SetDataList(1, allPlanes);
        }

        /// <summary>
        /// Builds the output plane on a finished face: origin at the face point nearest the area
        /// centroid, axes from the normal there and upAxis, following the same two rules as
        /// ProcessFace.
        /// </summary>
        private static Plane EvalPlane(BrepFace face, Vector3d upAxis, bool straighten)
        {
            var amp = AreaMassProperties.Compute(face);
            // If area properties can't be computed, the point at the middle of both parameter
            // domains is used instead of the centroid.
            Point3d centroid = amp is not null ? amp.Centroid : face.PointAt((face.Domain(0).Min + face.Domain(0).Max) * 0.5, (face.Domain(1).Min + face.Domain(1).Max) * 0.5);
            // The centroid of a non-convex outline can lie off the surface, so it is pulled to the
            // closest face parameters; if that fails the domain midpoints are used.
            if (!face.ClosestPoint(centroid, out double u, out double v))
            {
                u = (face.Domain(0).Min + face.Domain(0).Max) * 0.5;
                v = (face.Domain(1).Min + face.Domain(1).Max) * 0.5;
            }

            Vector3d n = face.NormalAt(u, v);
            // Only the evaluated point is used from this call; if evaluation fails the world XY
            // plane is returned.
            if (!face.Evaluate(u, v, 1, out Point3d pt, out Vector3d[] derivs))
                return Plane.WorldXY;

            Vector3d x, y;
            if (straighten)
            {
                // Project the normal onto the plane defined by upAxis (make it horizontal)
                Vector3d projNormal = n - (upAxis * Vector3d.Multiply(n, upAxis));
                if (projNormal.Length < 1e-6)
                {
                    // Normal is straight up or down, use a robust fallback that respects the UpAxis
                    projNormal = Vector3d.CrossProduct(upAxis, Vector3d.XAxis);
                }
                projNormal.Unitize();

                // With straighten the plane is vertical: Y is upAxis and X is horizontal and
                // perpendicular to the horizontal part of the normal, so for a wall X runs along
                // the wall.
                y = upAxis;
                x = Vector3d.CrossProduct(upAxis, projNormal);
                x.Unitize();
            }
            else
            {
                // Without straighten, X = upAxis × n lies in the face and is horizontal, and Y = n
                // × X is upAxis projected into the face; when upAxis is parallel to n both come
                // out as zero vectors.
                x = Vector3d.CrossProduct(upAxis, n);
                y = Vector3d.CrossProduct(n, x);
                x.Unitize();
                y.Unitize();
            }

            return new Plane(pt, x, y);
        }

        // ─── ProcessFace ──────────────────────────────────────────────────────────

        private List<Point3d> ProcessFace(BrepFace face, Vector3d upAxis, bool straighten, double maxAngle, double skewTol, out Plane alignedPlane)
        {
            // Assigned first so the out parameter is set on the early null returns.
            alignedPlane = Plane.WorldXY;

            // Face normal used for orientation reference
            Vector3d norm = face.NormalAt(0.5, 0.5);

            // Validate that upAxis is not parallel to the surface normal
            Vector3d crossCheck = Vector3d.CrossProduct(upAxis, norm);
            // A cross product near zero means upAxis and the normal are parallel, which leaves the
            // non-straighten axes as zero vectors; the face is still processed after the remark.
            if (crossCheck.Length < 1e-6)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "UpAxis is parallel to a face normal. The construction plane for that face may be invalid. Consider a different UpAxis for this geometry.");
            }

            // Build construction plane
            if (!face.Evaluate(0.5, 0.5, 1, out Point3d ptOrigin, out Vector3d[] _))
                return null;

            Vector3d yAxis, xAxis;
            // Same axis rules as EvalPlane, but anchored at parameter (0.5, 0.5) rather than at
            // the centroid.
            if (straighten)
            {
                // Project the normal onto the plane defined by upAxis (make it horizontal)
                Vector3d projNormal = norm - (upAxis * Vector3d.Multiply(norm, upAxis));
                if (projNormal.Length < 1e-6)
                {
                    // Normal is straight up or down, use a robust fallback that respects the UpAxis
                    projNormal = Vector3d.CrossProduct(upAxis, Vector3d.XAxis);
                }
                projNormal.Unitize();

                yAxis = upAxis;
                xAxis = Vector3d.CrossProduct(upAxis, projNormal);
                xAxis.Unitize();
            }
            else
            {
                xAxis = Vector3d.CrossProduct(upAxis, norm);
                yAxis = Vector3d.CrossProduct(norm, xAxis);
                xAxis.Unitize();
                yAxis.Unitize();
            }

            alignedPlane = new Plane(ptOrigin, xAxis, yAxis);

            // Project outer loop control points onto plane, convert to 2D
            var outerLoop = face.Loops[0];
            var pts3d = new List<Point3d>();
            foreach (var trim in outerLoop.Trims)
            {
                // Seam trims and trims without an edge add no corner, so only boundary edges
                // contribute.
                if (trim.TrimType != BrepTrimType.Seam && trim.Edge is not null)
                {
                    // Taking the end vertex for reversed trims keeps each corner at the start of
                    // its trim in loop order; only vertices are used, so a curved edge becomes a
                    // straight chord.
                    var vtx = trim.IsReversed() ? trim.Edge.EndVertex : trim.Edge.StartVertex;
                    if (vtx is not null) pts3d.Add(ProjectOntoPlane(vtx.Location, alignedPlane));
                }
            }

            // Fewer than three corners can't form a polygon, and the caller skips a null result.
            if (pts3d.Count < 3) return null;

            // Each corner becomes its dot products with xAxis and yAxis relative to the plane
            // origin; the axes are unit and perpendicular, so Pt2dTo3d reverses this.
            var pts2d = new List<Point2d>();
            foreach (var pt in pts3d)
                pts2d.Add(Pt3dTo2d(pt, alignedPlane, xAxis, yAxis));

            // Run Algorithm in 2D
            List<Point2d> box2d;
            // Any exception in the 2D pass returns the projected corners unchanged, so the face
            // still yields a surface, just not orthogonalized.
            try
            {
                box2d = Orthogonalize2D(pts2d, maxAngle, skewTol);
            }
            catch
            {
                return pts3d; // Fallback
            }

            var result = new List<Point3d>();
            foreach (var xy in box2d)
                result.Add(Pt2dTo3d(xy, alignedPlane, xAxis, yAxis));

            return result;
        }

        // ─── Orthogonalize2D ──────────────────────────────────────────────────────

        private List<Point2d> Orthogonalize2D(List<Point2d> pts2dIn, double maxAngle, double skewTol)
        {
            // Works on a copy so the caller's list is untouched and can be returned as-is for
            // short input.
            var pts2d = new List<Point2d>(pts2dIn);

            // Remove duplicate closing point
            if (pts2d.Count > 1 && Math.Sqrt(Math.Pow(pts2d[0].X - pts2d[pts2d.Count - 1].X, 2) +
                Math.Pow(pts2d[0].Y - pts2d[pts2d.Count - 1].Y, 2)) < 1e-6)
                pts2d.RemoveAt(pts2d.Count - 1);

            int nodes = pts2d.Count;
            // After a repeated closing point is dropped, fewer than three distinct corners return
            // the input unchanged.
            if (nodes < 3) return pts2dIn;

            // This first pass only supplies correction angles, each a segment's deviation from its
            // sector's axis (a 100° segment gives 10°). Their median becomes the rotation when
            // their sample standard deviation is under 30°; more scattered deviations, or none,
            // fall back to 45°.
            CalculateSegmentAngles(pts2d, maxAngle, out List<double> dirAngleList,
                out List<double> corAngleList, out List<int> directionList);

            // Base dominant angle for the whole face
            double overallCorAngle = corAngleList.Count > 0 && StdDev(corAngleList) < 30
                ? Median(corAngleList) : 45;

            // Centroid pivot
            double cx = 0, cy = 0;
            // The pivot is the plain average of the corners, not the area centroid; rotating out
            // and back about the same pivot changes positions only through the edits made in
            // between.
            foreach (var pt in pts2d) { cx += pt.X; cy += pt.Y; }
            cx /= nodes; cy /= nodes;
            var pivot = new Point2d(cx, cy);

            // Pre-rotate to dominant angle
            pts2d = Rotate2D(pts2d, -overallCorAngle, pivot);

            // Recalculate directions on rotated polygon
            CalculateSegmentAngles(pts2d, maxAngle, out dirAngleList,
                out corAngleList, out directionList);

            // Split x and y
            var xList = new List<double>();
            var yList = new List<double>();
            foreach (var pt in pts2d) { xList.Add(pt.X); yList.Add(pt.Y); }

            // Rotate so direction list starts at 0
            int shift = 0;
            // shift becomes the length of the trailing run of codes equal to the first code, at
            // most n − 1 when all codes match; codes [0,1,1,2,3,0,0] give shift 2.
            for (int i = 1; i < directionList.Count; i++)
            {
                if (directionList[0] != directionList[directionList.Count - i]) break;
                shift = i;
            }

            if (shift != 0)
            {
                // RotateList with −shift is a left rotation that moves the first shift entries to
                // the end, so [0,1,1,2,3,0,0] becomes [1,2,3,0,0,0,1]; the coordinate lists rotate
                // by the same amount, so entry i stays the start vertex of segment i.
                directionList = RotateList(directionList, -shift);
                dirAngleList = RotateList(dirAngleList, -shift);
                xList = RotateList(xList, -shift);
                yList = RotateList(yList, -shift);
            }

            // Smooth jagged corners where opposing directions appear adjacent
            var prevDir = RotateList(directionList, 1);
            // prevDir[i] is the original code before entry i, wrapping to the last entry for i =
            // 0. Codes differing by 2 are opposite, and such an entry copies the already updated
            // previous code, so [0,2,1] becomes [0,0,1].
            for (int i = 0; i < directionList.Count; i++)
            {
                int diff = Math.Abs(directionList[i] - prevDir[i]);
                if (diff == 2)
                    directionList[i] = i > 0 ? directionList[i - 1] : directionList[directionList.Count - 1];
            }

            // Close both direction and coordinate lists
            directionList.Add(directionList[0]);
            // Appending the first entries makes index n a copy of vertex 0 and segment 0, so
            // segment n − 1 can compare with a next segment and each run can reach vertex i + 1;
            // nodes now matches the list lengths.
            dirAngleList.Add(dirAngleList[0]);
            xList.Add(xList[0]); yList.Add(yList[0]); nodes++;

            var orthOutIndices = new List<int>();

            for (int i = 0; i < directionList.Count - 1; i++)
            {
                // Angles are taken modulo 90, so with Skew 10 a 50° segment lies inside the open
                // band (35, 55) and is not aligned, while 30° or 120° (30 after modulo) are; with
                // Skew 0 every segment qualifies.
                double segAngle = dirAngleList[i] % 90.0;
                bool isOrth = segAngle <= 45 - skewTol || segAngle >= 45 + skewTol;

                if (isOrth)
                {
                    // Indices of consecutive same-direction segments accumulate here until the run
                    // ends.
                    orthOutIndices.Add(i);

                    // Keep collecting while the next segment shares the direction and lies outside the skew band
                    if (directionList[i] == directionList[i + 1])
                    {
                        double nextMod = dirAngleList[i + 1] % 90.0;
                        if (!(nextMod > 45 - skewTol && nextMod < 45 + skewTol))
                            continue;
                    }

                    int s = orthOutIndices[0];
                    // Segments s through the last index span vertices s to last + 1, so e is one
                    // past that; segments 3 and 4 give vertices 3, 4 and 5.
                    int e = orthOutIndices[orthOutIndices.Count - 1] + 2;
                    int dir = directionList[i];

                    if (dir == 0 || dir == 2)
                    {
                        // Horizontal – set all y in range to average
                        double sum = 0; int count = 0;
                        // Vertices with Y 1.0, 1.2 and 0.8 all become 1.0; a vertex shared by a
                        // horizontal and a vertical run gets its Y from one and its X from the
                        // other, which forms the square corner.
                        for (int j = s; j < e && j < yList.Count; j++) { sum += yList[j]; count++; }
                        if (count > 0)
                        {
                            double avg = sum / count;
                            for (int j = s; j < Math.Min(e, nodes); j++) yList[j] = avg;
                        }
                    }
                    else if (dir == 1 || dir == 3)
                    {
                        // Vertical – set all x in range to average
                        double sum = 0; int count = 0;
                        for (int j = s; j < e && j < xList.Count; j++) { sum += xList[j]; count++; }
                        if (count > 0)
                        {
                            double avg = sum / count;
                            for (int j = s; j < Math.Min(e, nodes); j++) xList[j] = avg;
                        }
                    }

                    // Closing-gap fix
                    if (orthOutIndices.Contains(0))
                    {
                        // If the run included segment 0, vertex 0 may have moved, so the closing
                        // copy at index n is updated to match.
                        if (xList.Count > 0) xList[xList.Count - 1] = xList[0];
                        if (yList.Count > 0) yList[yList.Count - 1] = yList[0];
                    }

                    orthOutIndices.Clear();
                }
            }

            // Un-rotate directional shift
            if (shift != 0)
            {
                // With a shift, the lists, now n + 1 long, are rotated right by shift, the
                // opposite direction to the earlier left rotation.
                xList = RotateList(xList, shift);
                yList = RotateList(yList, shift);
            }
            else if (xList.Count > 0)
            {
                // Without a shift, the closing entry, which the last run may have moved, is copied
                // onto vertex 0 so both ends agree.
                xList[0] = xList[xList.Count - 1];
                yList[0] = yList[yList.Count - 1];
            }

            // Build output Point2d list
            var result = new List<Point2d>();
            // The output keeps the closing entry, so it has one more point than there are distinct
            // corners.
            for (int i = 0; i < xList.Count; i++)
                result.Add(new Point2d(xList[i], yList[i]));

            // Un-rotate from angled state
            return Rotate2D(result, overallCorAngle, pivot);
        }

        // ─── CalculateSegmentAngles ───────────────────────────────────────────────

        /// <summary>
        /// Classifies each edge of a 2D polygon into one of four direction codes (0–3)
        /// and computes the correction angle needed.
        /// Returns lists: originalAngle, correctionAngle, directionCode.
        /// </summary>
        private void CalculateSegmentAngles(List<Point2d> pts2d, double maxAngleChange,
            out List<double> orgAngles, out List<double> corAngles, out List<int> dirAngles)
        {
            orgAngles = new List<double>();
            corAngles = new List<double>();
            dirAngles = new List<int>();

            // With the default 35 this is 10; values above 45 make it negative, which widens a
            // code's own sector and narrows the perpendicular ones.
            double ang = 45.0 - maxAngleChange;
            int n = pts2d.Count;

            // Angle offsets per direction code, reset after each segment
            double[] buf = new double[4];

            for (int i = 0; i < n; i++)
            {
                var p1 = pts2d[i];
                var p2 = pts2d[(i + 1) % n];
                double orgAng = SegmentAngleDeg(p1, p2);

                // Sectors are checked in the order 1, 2, 3, 0, each centred on its axis with
                // half-width 45 − buf, and the first match wins where sectors overlap; with zero
                // buffers 100° is code 1 with correction 10°, and 30° is code 0.
                if (orgAng > 45 + buf[1] && orgAng <= 135 - buf[1])
                {
                    orgAngles.Add(orgAng); corAngles.Add(orgAng - 90); dirAngles.Add(1);
                }
                else if (orgAng > 135 + buf[2] && orgAng <= 225 - buf[2])
                {
                    orgAngles.Add(orgAng); corAngles.Add(orgAng - 180); dirAngles.Add(2);
                }
                else if (orgAng > 225 + buf[3] && orgAng <= 315 - buf[3])
                {
                    orgAngles.Add(orgAng); corAngles.Add(orgAng - 270); dirAngles.Add(3);
                }
                else if (orgAng > 315 + buf[0] && orgAng <= 360)
                {
                    orgAngles.Add(orgAng); corAngles.Add(orgAng - 360); dirAngles.Add(0);
                }
                else if (orgAng >= 0 && orgAng <= 45 - buf[0])
                {
                    orgAngles.Add(orgAng); corAngles.Add(orgAng); dirAngles.Add(0);
                }
                else
                {
                    // Non-orthogonal segment – use previous direction
                    int prevDir = dirAngles.Count > 0 ? dirAngles[dirAngles.Count - 1] : 0;
                    orgAngles.Add(orgAng);
                    // Correction is the offset from the 45° diagonal, so 215° gives 35 − 45 = −10.
                    corAngles.Add((orgAng % 90) - 45);
                    dirAngles.Add(prevDir);
                }

                // Update buffers for next segment
                buf = new double[4];
                int currentDir = dirAngles[i];
                buf[currentDir] = ang;
                buf[(currentDir + 1) % 4] = -ang;
                // Adding 4 before the last modulo keeps the index in 0–3 when currentDir is 0,
                // because C#'s % keeps the sign; 0 maps to 3.
                buf[(((currentDir - 1) % 4) + 4) % 4] = -ang;
            }
        }

        // ─── Helpers ──────────────────────────────────────────────────────────────

        private static Point3d ProjectOntoPlane(Point3d pt, Plane plane)
        {
            // Orthogonal projection onto the plane
            return plane.ClosestPoint(pt);
        }

        /// <summary>
        /// Plane coordinates are dot products with the given axes, which must be unit and
        /// perpendicular for Pt2dTo3d to invert them.
        /// </summary>
        private static Point2d Pt3dTo2d(Point3d pt3d, Plane plane, Vector3d va, Vector3d vb)
        {
            var v = pt3d - plane.Origin;
            return new Point2d(v * va, v * vb);
        }

        private static Point3d Pt2dTo3d(Point2d xy, Plane plane, Vector3d va, Vector3d vb)
            => plane.Origin + va * xy.X + vb * xy.Y;

        /// <summary>Angle of p1→p2 in degrees, 0–360, measured CCW from positive X axis.</summary>
        private static double SegmentAngleDeg(Point2d p1, Point2d p2)
        {
            double dx = p2.X - p1.X;
            double rad = Math.Atan2(p2.Y - p1.Y, dx);
            // Atan2 returns values in (−180°, 180°], and the double modulo lifts negatives into
            // 0–360; a step of (0, −1) gives −90°, returned as 270°.
            double deg = (rad * (180.0 / Math.PI)) % 360.0;
            return ((deg % 360.0) + 360.0) % 360.0;
        }

        /// <summary>Rotate 2D points around a pivot by angleDeg degrees.</summary>
        private static List<Point2d> Rotate2D(List<Point2d> pts, double angleDeg, Point2d pivot)
        {
            // Positive angles rotate counterclockwise about the pivot; Orthogonalize2D rotates by
            // −angle and later by +angle to undo it.
            double rad = angleDeg * (Math.PI / 180.0);
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            var result = new List<Point2d>(pts.Count);
            foreach (var pt in pts)
            {
                double x = pt.X - pivot.X;
                double y = pt.Y - pivot.Y;
                result.Add(new Point2d(
                    cos * x - sin * y + pivot.X,
                    sin * x + cos * y + pivot.Y));
            }
            return result;
        }

        /// <summary>
        /// Sorts a copy so the caller's list keeps its order; even counts average the two middle
        /// values, and an empty list gives 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values.Count == 0) return 0;
            var s = new List<double>(values);
            s.Sort();
            int mid = s.Count / 2;
            return s.Count % 2 == 1 ? s[mid] : (s[mid - 1] + s[mid]) / 2.0;
        }

        /// <summary>
        /// Sample standard deviation, dividing by count − 1; fewer than two values give 0, which
        /// passes the under-30 test.
        /// </summary>
        private static double StdDev(List<double> values)
        {
            if (values.Count < 2) return 0;
            double avg = 0; foreach (double v in values) avg += v; avg /= values.Count;
            double sum = 0; foreach (double v in values) sum += (v - avg) * (v - avg);
            return Math.Sqrt(sum / (values.Count - 1));
        }

        /// <summary>
        /// Positive shift moves the last shift elements to the front and negative shift moves the
        /// first ones to the end; shift is reduced modulo the count, and a new list is returned
        /// every time.
        /// </summary>
        private static List<T> RotateList<T>(List<T> list, int shift)
        {
            int n = list.Count;
            if (n == 0) return new List<T>(list);
            shift = ((shift % n) + n) % n;
            if (shift == 0) return new List<T>(list);
            var rotated = new List<T>(n);
            rotated.AddRange(list.GetRange(n - shift, shift));
            rotated.AddRange(list.GetRange(0, n - shift));
            return rotated;
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Resources.Ortho;
        /// <summary>
        /// The GUID identifies this component in saved Grasshopper files, so changing it stops
        /// existing definitions from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("382DA11F-5CE9-414C-9ECF-5D865D2845D7");
    }
}
