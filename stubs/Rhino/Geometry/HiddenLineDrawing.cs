// Stand-in for RhinoCommon's hidden-line drawing (Make2D), written from StreetDataInsight's callers. It projects the
// curves of each object (a curve itself, a Brep's or a mesh's edges) into a perspective view and clips them to the view's
// frustum, without hiding: every piece comes out Visible. Results lie in the view's camera frame on the plane through
// the target (x to the right, y up, 1:1 at the target distance, z = 0).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    [Flags]
    public enum SilhouetteType
    {
        None = 0, Projecting = 1, Tangent = 2, Crease = 4, Boundary = 8, IntersectionEdge = 16, SmoothCrease = 32,
        SmoothTangent = 64, Seam = 128, MiscellaneousFeature = 256, DraftCurve = 512, SectionCut = 4096,
    }

    public class HiddenLineDrawingParameters
    {
        internal readonly List<HiddenLineDrawingObject> Objects = new List<HiddenLineDrawingObject>();
        internal ViewportInfo Viewport;

        public double AbsoluteTolerance { get; set; } = 0.001;
        public bool IncludeTangentEdges { get; set; }
        public bool IncludeTangentSeams { get; set; }
        public bool Flatten { get; set; }

        public bool SetViewport(ViewportInfo viewport)
        {
            Viewport = viewport;
            return viewport != null;
        }

        /// <summary>Adds a curve, Brep or mesh (other geometry has no curves to draw); tag comes back on its results.</summary>
        public bool AddGeometry(GeometryBase geometry, object tag)
        {
            if (!(geometry is Curve || geometry is Brep || geometry is Mesh)) return false;
            Objects.Add(new HiddenLineDrawingObject(geometry, tag));
            return true;
        }
    }

    public class HiddenLineDrawingObject
    {
        internal HiddenLineDrawingObject(GeometryBase geometry, object tag) { Geometry = geometry; Tag = tag; }

        public GeometryBase Geometry { get; }
        public object Tag { get; }
    }

    /// <summary>One curve of a source object: the curve itself or one of its edges.</summary>
    public class HiddenLineDrawingObjectCurve
    {
        internal HiddenLineDrawingObjectCurve(HiddenLineDrawingObject source, SilhouetteType type) { SourceObject = source; SilhouetteType = type; }

        public HiddenLineDrawingObject SourceObject { get; }
        public SilhouetteType SilhouetteType { get; }
    }

    /// <summary>A projected piece of an object curve.</summary>
    public class HiddenLineDrawingSegment
    {
        [Flags]
        public enum Visibility { Unset = 0, Visible = 1, Hidden = 2, Clipped = 4 }

        public int Index { get; internal set; }
        public Visibility SegmentVisibility { get; internal set; }
        public HiddenLineDrawingObjectCurve ParentCurve { get; internal set; }
        public Curve CurveGeometry { get; internal set; }
        public bool IsSceneSilhouette => false;
    }

    public class HiddenLineDrawing
    {
        private readonly List<HiddenLineDrawingSegment> segments = new List<HiddenLineDrawingSegment>();

        public IEnumerable<HiddenLineDrawingSegment> Segments => segments;

        /// <summary>Null when the parameters have no viewport or its camera has no direction.</summary>
        public static HiddenLineDrawing Compute(HiddenLineDrawingParameters parameters, bool multipleThreads)
        {
            var vp = parameters?.Viewport;
            if (vp == null) return null;
            var dir = vp.CameraDirection;
            double distance = dir.Length;
            if (!dir.Unitize()) return null;
            var right = Vector3d.CrossProduct(dir, vp.CameraUp);
            if (!right.Unitize()) return null;
            var up = Vector3d.CrossProduct(right, dir);

            // Half view angles: the shorter side of the screen gets atan(12 / lens), the longer one its share of the aspect.
            double tan = 12.0 / vp.Camera35mmLensLength;
            double w = Math.Max(1, vp.ScreenPortSize.Width), h = Math.Max(1, vp.ScreenPortSize.Height);
            double tanX = w >= h ? tan * w / h : tan, tanY = h >= w ? tan * h / w : tan;
            double near = distance * 1e-6;

            var drawing = new HiddenLineDrawing();
            foreach (var obj in parameters.Objects)
                foreach (var (points, type) in CurvesOf(obj.Geometry))
                {
                    var parent = new HiddenLineDrawingObjectCurve(obj, type);
                    var cam = points.Select(p => { var v = p - vp.CameraLocation; return new Point3d(v * right, v * up, v * dir); }).ToArray();
                    var run = new List<Point3d>();
                    for (int i = 0; i + 1 < cam.Length; i++)
                    {
                        if (!Clip(cam[i], cam[i + 1], tanX, tanY, near, out double t0, out double t1)) { drawing.Flush(run, parent); continue; }
                        Point3d a = cam[i] + t0 * (cam[i + 1] - cam[i]), b = cam[i] + t1 * (cam[i + 1] - cam[i]);
                        if (t0 > 0) drawing.Flush(run, parent);
                        if (run.Count == 0) run.Add(Project(a, distance));
                        run.Add(Project(b, distance));
                        if (t1 < 1) drawing.Flush(run, parent);
                    }
                    drawing.Flush(run, parent);
                }
            return drawing;
        }

        private void Flush(List<Point3d> run, HiddenLineDrawingObjectCurve parent)
        {
            var pts = run.Where((p, i) => i == 0 || p.DistanceTo(run[i - 1]) > 0).ToList();
            run.Clear();
            if (pts.Count < 2) return;
            segments.Add(new HiddenLineDrawingSegment
            {
                Index = segments.Count,
                SegmentVisibility = HiddenLineDrawingSegment.Visibility.Visible,
                ParentCurve = parent,
                CurveGeometry = pts.Count == 2 ? new LineCurve(pts[0], pts[1]) : (Curve)new PolylineCurve(pts),
            });
        }

        private static Point3d Project(Point3d cam, double distance) => new Point3d(cam.X / cam.Z * distance, cam.Y / cam.Z * distance, 0);

        /// <summary>The part [t0, t1] of the segment a-b (camera coordinates, z = depth) inside the frustum.</summary>
        private static bool Clip(Point3d a, Point3d b, double tanX, double tanY, double near, out double t0, out double t1)
        {
            t0 = 0;
            t1 = 1;
            Func<Point3d, double>[] inside =
            {
                p => p.Z - near, p => tanX * p.Z - p.X, p => tanX * p.Z + p.X, p => tanY * p.Z - p.Y, p => tanY * p.Z + p.Y,
            };
            foreach (var f in inside)
            {
                double fa = f(a), fb = f(b);
                if (fa < 0 && fb < 0) return false;
                if (fa < 0) t0 = Math.Max(t0, fa / (fa - fb));
                else if (fb < 0) t1 = Math.Min(t1, fa / (fa - fb));
            }
            return t1 > t0;
        }

        /// <summary>The curves an object draws: a curve itself (a wire); a Brep's and a mesh's edges, Boundary where one face has the edge, Crease where more do.</summary>
        private static IEnumerable<(Point3d[] points, SilhouetteType type)> CurvesOf(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Curve c:
                    yield return (c.Nodes(), SilhouetteType.None);
                    break;
                case Brep brep:
                    var naked = brep.DuplicateEdgeCurves(true).Select(e => (e.PointAtStart, e.PointAtEnd)).ToList();
                    foreach (var e in brep.DuplicateEdgeCurves(false))
                        yield return (e.Nodes(), naked.Contains((e.PointAtStart, e.PointAtEnd)) ? SilhouetteType.Boundary : SilhouetteType.Crease);
                    break;
                case Mesh mesh:
                    var edges = mesh.TopologyEdges;
                    for (int i = 0; i < edges.Count; i++)
                        yield return (new[] { edges.EdgeLine(i).From, edges.EdgeLine(i).To }, edges.FaceCount(i) == 1 ? SilhouetteType.Boundary : SilhouetteType.Crease);
                    break;
            }
        }
    }
}
