using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace StreetDataInsight
{
    // =====================================================================
    //  HeadingUtils
    //
    //  Given an input line L with start S, end E and bearing b (clockwise
    //  from north), we produce:
    //
    //      N  = line from S, along the world +Y axis, length |L|
    //      A  = arc from N.PointAt(0.5) to L.PointAt(0.5), tangent +X at start
    //      b  = bearing of L (clockwise from north) — this is the "heading"
    //      dot= heading text placed near the arc mid-point
    //
    //  Everything is XY-only, plane = XY (north = +Y, east/right = +X).
    // =====================================================================

    internal static class HeadingUtils
    {
        // ---------- Colors ----------
        internal static readonly Color NorthColor      = Color.Blue;
        internal static readonly Color HeadingColor    = Color.Yellow;
        internal static readonly Color DotTextColor    = Color.Black;
        internal static readonly Color DotFillColor    = Color.White;
        internal static readonly Color DotBorderColor  = Color.Black;

        // ---------- Small scale applied only during preview ----------
        internal const double PreviewScaleFactor = 0.15;

        // =================================================================
        //  Basic geometry helpers
        // =================================================================

        /// Clockwise-from-north bearing in degrees [0, 360), XY plane.
        /// North = +Y = 0°, East = +X = 90°, South = 180°, West = 270°.
        internal static double ClockwiseFromNorth(Point3d from, Point3d to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;

            // atan2(dy, dx) is CCW from +X. Convert to CCW-from-north then to CW.
            double angleCcwFromEast = Math.Atan2(dy, dx);
            double angleCcwFromNorth = RhinoMath.ToDegrees(Math.PI / 2.0 - angleCcwFromEast);
            double cw = angleCcwFromNorth < 0 ? angleCcwFromNorth + 360.0 : angleCcwFromNorth;

            if (cw >= 360.0) cw -= 360.0;
            return cw;
        }

        internal static double ClockwiseFromNorth(Vector3d direction)
        {
            return ClockwiseFromNorth(Point3d.Origin, Point3d.Origin + direction);
        }

        /// One world XY plane aligned with compass axes: +V(y)=North, +U(x)=East.
        internal static Plane NorthPlaneAt(Point3d origin)
        {
            return new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);
        }

        // -----------------------------------------------------------------
        //  Line helpers
        // -----------------------------------------------------------------

        /// Line from start along `direction` (unitized) with length `length`.
        internal static Line LineSDL(Point3d start, Vector3d direction, double length)
        {
            Vector3d dir = direction;
            dir.Unitize();
            return new Line(start, start + dir * length);
        }

        // -----------------------------------------------------------------
        //  Arc helpers
        // -----------------------------------------------------------------

        /// Arc defined by Start, End, and an in-plane tangent Direction at Start.
        /// Name reads in the same order as the construction: Start, End, Direction.
        /// Returns null when the arc is invalid or cannot be constructed.
        internal static Arc? ArcSED(Point3d start, Point3d end, Vector3d direction)
        {
            try
            {
                var arc = new Arc(start, direction, end);
                return arc.IsValid ? (Arc?)arc : null;
            }
            catch
            {
                return null;
            }
        }

        /// Result of the heading computation for a single line.
        internal struct LineHeadingResult
        {
            public Line SourceLine;       // L
            public Line NorthLine;        // N  (from L.From, +Y)
            public double Heading;        // degrees, clockwise from north, [0, 360)
            public Arc? Arc;              // arc from N.PointAt(0.5) to L.PointAt(0.5)
        }

        /// Core heading math for a single line.
        internal static LineHeadingResult ComputeLineHeading(Line line)
        {
            var result = new LineHeadingResult { SourceLine = line };

            // 1. Heading from L.From -> L.To
            result.Heading = ClockwiseFromNorth(line.From, line.To);

            // 2. N — from the start of L, along +Y, with the same length.
            result.NorthLine = LineSDL(line.From, Vector3d.YAxis, line.Length);

            // 3. Arc between N.PointAt(0.5) and L.PointAt(0.5) with tangent +X.
            //    At heading 0° the two midpoints coincide → no arc.
            if (result.Heading != 0.0)
            {
                result.Arc = ArcBetweenLineMidpoints(
                    result.NorthLine, line, Vector3d.XAxis);
            }

            return result;
        }

        /// Arc from `a.PointAt(0.5)` to `b.PointAt(0.5)` with a tangent `direction`
        /// at the start point.
        internal static Arc? ArcBetweenLineMidpoints(Line a, Line b, Vector3d direction)
        {
            Point3d start = a.PointAt(0.5);
            Point3d end   = b.PointAt(0.5);
            return ArcSED(start, end, direction);
        }

        /// Arc from A.PointAt(t) to B.PointAt(t) with tangent `direction` at the start.
        /// Returns null when the two parametric points coincide.
        internal static Arc? ArcAtLineParameter(Line lineA, Line lineB, double t, Vector3d direction)
        {
            Point3d start = lineA.PointAt(t);
            Point3d end   = lineB.PointAt(t);
            if (start.DistanceTo(end) < 1e-10) return null;
            return ArcSED(start, end, direction);
        }

        // -----------------------------------------------------------------
        //  Perpendicular frame helpers
        // -----------------------------------------------------------------

        /// Perpendicular frame of the curve at parameter t. At the start of the
        /// domain a second sample at mid-domain is requested, otherwise the
        /// domain start is used as the first sample.
        internal static Plane? PerpFrameAt(Curve? curve, double t)
        {
            if (curve is null) return null;
            var domain = curve.Domain;

            double t1, t2;
            bool reversed;

            if (t <= domain.Min + 1e-12)
            {
                t1 = t; t2 = 0.5 * (domain.Min + domain.Max);
                reversed = true;
            }
            else
            {
                t1 = domain.Min; t2 = t;
                reversed = false;
            }

            var frames = curve.GetPerpendicularFrames(new double[] { t1, t2 });
            if (frames is null || frames.Length == 0) return null;

            return reversed ? frames[0] : frames[1];
        }

        /// Returns the frame's X axis, or its Y axis when X equals world Z.
        internal static Vector3d SelectPerpVector(Plane frame)
        {
            Vector3d ortho = new Vector3d(0, 0, 1);
            return frame.XAxis == ortho ? frame.YAxis : frame.XAxis;
        }

        /// Flip perpendicular vectors depending on the curves' relative
        /// direction and the sign of the middle values.
        internal static void CorrectPerpOrientation(
            double dotCurves,
            double middle0, double middle1,
            ref Vector3d perp0, ref Vector3d perp1)
        {
            if (dotCurves < 0.0)
            {
                if (middle0 > 0.0) { perp0 = -perp0; }
                else if (middle1 > 0.0) { perp1 = -perp1; }
            }
            else
            {
                if (middle0 > 0.0) perp0 = -perp0;
                if (middle1 > 0.0) perp1 = -perp1;
            }
        }

        // =================================================================
        //  Text helpers
        // =================================================================

        internal static string FormatHeadingText(double heading)
        {
            double rounded = Math.Round(heading);
            if (heading != rounded)
            {
                return $"{heading:0.00} º";
            }
            return $"{(int)rounded} º";
        }

        // =================================================================
        //  Shared Grasshopper path helpers
        // =================================================================

        /// True when child = parent + one more path element.
        internal static bool IsDirectChildPath(GH_Path parent, GH_Path child)
        {
            if (child.Length != parent.Length + 1) return false;
            for (int i = 0; i < parent.Length; i++)
            {
                if (child.get_Dimension(i) != parent.get_Dimension(i)) return false;
            }
            return true;
        }

        /// Returns the point-tree paths that relate to a streets branch.
        /// When only one streets branch exists, every point-tree path
        /// relates to it.
        internal static List<GH_Path> FindMatchingPointPaths(
            GH_Path groupPath,
            IList<GH_Path> streetPaths,
            IGH_Structure pointTree)
        {
            var pointPaths = pointTree.Paths;

            if (streetPaths.Count == 1)
            {
                return pointPaths.ToList();
            }

            var exactOrChildren = pointPaths
                .Where(p => p.Equals(groupPath) || IsDirectChildPath(groupPath, p))
                .ToList();
            if (exactOrChildren.Count > 0) return exactOrChildren;

            if (pointPaths.Count == streetPaths.Count)
            {
                int index = streetPaths.IndexOf(groupPath);
                if (index >= 0 && index < pointPaths.Count)
                {
                    return new List<GH_Path> { pointPaths[index] };
                }
            }

            return new List<GH_Path>();
        }

        /// True when the Grasshopper component is currently selected on canvas.
        internal static bool IsComponentSelected(GH_Component component)
        {
            GH_Document doc = component.OnPingDocument();
            if (doc is null) return false;

            foreach (var obj in doc.SelectedObjects())
            {
                if (obj.InstanceGuid == component.InstanceGuid)
                {
                    return true;
                }
            }
            return false;
        }

        // =================================================================
        //  Preview drawing
        // =================================================================

        /// Draws the north reference line as an arrow.
        internal static void DrawNorthArrow(DisplayPipeline display, Line northLine, double arrowSize)
        {
            display.DrawLineArrow(northLine, NorthColor, 2, arrowSize);
        }

        internal static void DrawHeadingArrow(DisplayPipeline display, Line headingLine, double arrowSize)
        {
            display.DrawLineArrow(headingLine, HeadingColor, 2, arrowSize);
        }

        /// <summary>
        /// Draw a heading arc with arrowheads at both ends. When
        /// <c>smallArcExtension</c> is set and the arc spans less than 90°,
        /// each arrowhead is drawn from a point moved outward along the arc's
        /// tangent by <c>smallArcExtensionLength</c>.
        /// </summary>
        internal static void DrawHeadingArc(
            DisplayPipeline display,
            Arc arc,
            double arrowSize,
            double offsetRatio = 0.03,
            bool smallArcExtension = true,
            double smallArcExtensionLength = 5e-8)
        {
            display.DrawArc(arc, HeadingColor, 2);

            // Convert to a NurbsCurve so we can sample arc-length parameters
            // and evaluate tangent directions near the arrowheads.
            NurbsCurve nurbs = arc.ToNurbsCurve();
            double total = nurbs.GetLength();
            if (total <= 0.0) return;

            bool extend = smallArcExtension && Math.Abs(arc.AngleDegrees) < 90.0;

            nurbs.LengthParameter(0.0, out double lengthMin);
            nurbs.LengthParameter(total, out double lengthMax);

            double head = offsetRatio * total;
            double tail = total - head;

            nurbs.LengthParameter(head, out double tParamMin);
            nurbs.LengthParameter(tail, out double tParamMax);

            Point3d headpointStart = nurbs.PointAt(lengthMin);
            Point3d headpointEnd   = nurbs.PointAt(lengthMax);

            Vector3d dirStart = nurbs.TangentAt(tParamMin);
            Vector3d dirEnd   = nurbs.TangentAt(tParamMax);

            if (extend)
            {
                double extDist = smallArcExtensionLength;

                // Start end: move the head back along the start tangent.
                var extHeadpointStart = headpointStart + (-1 * dirStart) * extDist;
                var vdEnd2Start       = headpointStart - extHeadpointStart;
                vdEnd2Start.Unitize();
                display.DrawArrowHead(extHeadpointStart, vdEnd2Start, HeadingColor, 0.0, arrowSize);

                // Mirror at the tail end.
                var extHeadpointEnd = headpointEnd + (-1 * -dirEnd) * extDist;
                var vdEnd           = headpointEnd - extHeadpointEnd;
                vdEnd.Unitize();
                display.DrawArrowHead(extHeadpointEnd, vdEnd, HeadingColor, 0.0, arrowSize);
            }
            else
            {
                display.DrawArrowHead(headpointStart,  -dirStart, HeadingColor, 0.0, arrowSize);
                display.DrawArrowHead(headpointEnd,     dirEnd,   HeadingColor, 0.0, arrowSize);
            }
        }

        /// A single text dot showing the heading, with black text, white fill
        /// and black border.
        internal static void DrawHeadingDot(DisplayPipeline display, Point3d position, double heading)
        {
            var dot = new TextDot(FormatHeadingText(heading), position)
            {
                FontHeight = 18,
            };
            display.DrawDot(dot, DotTextColor, DotFillColor, DotBorderColor);
        }

        /// Halfway between the line start and the arc mid-point, or a quarter
        /// of the line length up from the line start when no arc exists.
        internal static Point3d ComputeArcDotPosition(
            Point3d lineFrom,
            double lineLength,
            Arc? arc)
        {
            if (arc is not null)
            {
                Point3d midPoint = ((Arc)arc).MidPoint;
                return new Point3d(
                    (lineFrom.X + midPoint.X) / 2.0,
                    (lineFrom.Y + midPoint.Y) / 2.0,
                    (lineFrom.Z + midPoint.Z) / 2.0);
            }
            // No-arc case: a quarter of the line length in Y.
            double midY = lineLength / 4.0;
            return new Point3d(lineFrom.X, lineFrom.Y + midY, lineFrom.Z);
        }
    }
}
