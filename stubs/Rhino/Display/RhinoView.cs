// Stand-in for RhinoCommon's RhinoView, RhinoViewport camera and DrawEventArgs (Rhino 3D's API), written from
// StreetDataInsight's callers (BoundViewport): a view with one viewport whose camera looks from a location at a target
// through a frustum; the viewport maps screen pixels to world lines, and a redraw raises DisplayPipeline.PostDrawObjects.
// Only parallel projection is modelled. The default is Rhino's Top view: looking down -Z at the origin, Y up.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        /// <summary>Draws the view: the display pipeline raises its draw events for the viewport.</summary>
        public void Redraw() => new DisplayPipeline().DrawObjects(ActiveViewport);
    }

    public partial class RhinoViewport
    {
        private double left = -20, right = 20, bottom = -15, top = 15, near = 0.01, far = 1000;
        private Size size = new Size(800, 600);

        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>Grows by one whenever the camera, frustum or size changes.</summary>
        public uint ChangeCounter { get; private set; }

        public Point3d CameraLocation { get; private set; } = new Point3d(0, 0, 100);
        public Point3d CameraTarget { get; private set; } = Point3d.Origin;
        public Vector3d CameraUp { get; set; } = Vector3d.YAxis;
        public Vector3d CameraDirection => CameraTarget - CameraLocation;
        /// <summary>
        /// Always true here, whatever the camera; Rhino reports false for perspective viewports.
        /// </summary>
        public bool IsParallelProjection => true;

        /// <summary>Screen size in pixels.</summary>
        public Size Size
        {
            get => size;
            set { size = value; ChangeCounter++; }
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
            if (Vector3d.CrossProduct(CameraDirection, CameraUp).Length == 0)
                CameraUp = Vector3d.CrossProduct(CameraDirection, Vector3d.XAxis).Length == 0 ? Vector3d.ZAxis : Vector3d.YAxis;
            ChangeCounter++;
        }

        /// <summary>The view volume in camera coordinates: left/right/bottom/top in world units, near/far along the direction.</summary>
        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
        {
            if (!(left < right && bottom < top && 0 < nearDistance && nearDistance < farDistance)) return false;
            this.left = left; this.right = right; this.bottom = bottom; this.top = top; near = nearDistance; far = farDistance;
            ChangeCounter++;
            return true;
        }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            left = this.left; right = this.right; bottom = this.bottom; top = this.top; nearDistance = near; farDistance = far;
            return true;
        }

        /// <summary>Pixel bounds of the viewport: left 0, right width, top 0, bottom height (screen y grows downward).</summary>
        public bool GetScreenPort(out int portLeft, out int portRight, out int portBottom, out int portTop, out int portNear, out int portFar)
        {
            portLeft = 0; portRight = size.Width; portBottom = size.Height; portTop = 0; portNear = 0; portFar = 1;
            return true;
        }

        /// <summary>The world line through a screen pixel, from the near plane to the far plane.</summary>
        public Line ClientToWorld(Point2d clientPoint)
        {
            Vector3d z = CameraDirection, x = Vector3d.CrossProduct(z, CameraUp);
            z.Unitize(); x.Unitize();
            Vector3d y = Vector3d.CrossProduct(x, z);
            double u = left + clientPoint.X / size.Width * (right - left);
            double v = top - clientPoint.Y / size.Height * (top - bottom);
            Point3d onAxis = CameraLocation + u * x + v * y;
            return new Line(onAxis + near * z, onAxis + far * z);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(DisplayPipeline display, RhinoViewport viewport) { Display = display; Viewport = viewport; }

        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }
}
