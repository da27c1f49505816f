// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds DisplayPipeline (records what is drawn), PointStyle, RhinoViewport.
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { X, Cross, Simple, RoundSimple, RoundControlPoint, Asterisk, Tag, Circle, RoundActivePoint, ActivePoint }

    /// <summary>Draws nothing; each Draw* call appends its method name to Drawn.</summary>
    public partial class DisplayPipeline
    {
        public List<string> Drawn { get; } = new List<string>();
        public RhinoViewport Viewport { get; } = new RhinoViewport();

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Drawn.Add("DrawPoint");

        public void DrawPoint(Point3d point, PointStyle style, Color strokeColor, Color fillColor, float radius, float strokeWidth,
            float secondarySize, float rotationRadians, bool diameterIsInPixels, bool autoScaleForDpi) => Drawn.Add("DrawPoint");

        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) => Drawn.Add("DrawPoints");
        public void DrawLine(Line line, Color color, int thickness) => Drawn.Add("DrawLine");
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Drawn.Add("DrawPolyline");
        public void DrawCurve(Curve curve, Color color, int thickness) => Drawn.Add("DrawCurve");
        public void DrawConstructionPlane(ConstructionPlane constructionPlane) => Drawn.Add("DrawConstructionPlane");
        public void DrawPointCloud(PointCloud cloud, int size) => Drawn.Add("DrawPointCloud");
        public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) => Drawn.Add("DrawDot");
        public void DrawDottedLine(Line line, Color color) => Drawn.Add("DrawDottedLine");

        /// <summary>Raised after the objects of a viewport are drawn.</summary>
        public static event System.EventHandler<DrawEventArgs> PostDrawObjects;

        /// <summary>Draws a viewport's objects (none are kept here), then raises PostDrawObjects.</summary>
        internal void DrawObjects(RhinoViewport viewport) => PostDrawObjects?.Invoke(this, new DrawEventArgs(this, viewport));

        public void DrawGradientLines(IEnumerable<Line> lines, float strokeWidth, ColorStop[] stops, Point3d point1, Point3d point2, bool linearGradient, float repeat) => Drawn.Add("DrawGradientLines");
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => Drawn.Add("DrawLine");
        public void DrawArrow(Line line, Color color, double screenSize, double relativeSize) => Drawn.Add("DrawArrow");
        public void DrawCircle(Circle circle, Color color, int thickness) => Drawn.Add("DrawCircle");
    }

    /// <summary>A viewport, as IGH_PreviewArgs.Viewport names it; none of its members are called by the files this stand-in was written from.</summary>
    public partial class RhinoViewport
    {
    }
}
