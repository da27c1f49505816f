// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers (the Make2D components): the
// document's view table, views and the viewport camera they set up (location, target, up, 35 mm lens).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { Perspective = 4 }

    /// <summary>A perspective camera: where it stands, what it looks at, which way is up, and its lens.</summary>
    public partial class RhinoViewport
    {
        private Vector3d cameraUp = Vector3d.ZAxis;

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = "Perspective";
        public Size Size { get; set; } = new Size(1000, 600);
        public Point3d CameraLocation { get; private set; } = new Point3d(-40, -60, 30);
        public Point3d CameraTarget { get; private set; } = Point3d.Origin;
        public Vector3d CameraDirection => CameraTarget - CameraLocation;

        /// <summary>35 mm equivalent focal length: tan(half view angle) of the frame's shorter side is 12 / lens.</summary>
        public double Camera35mmLensLength { get; set; } = 50;

        /// <summary>The up direction as set, made perpendicular to the camera direction.</summary>
        public Vector3d CameraUp
        {
            get
            {
                var d = CameraDirection;
                d.Unitize();
                var up = cameraUp - (cameraUp * d) * d;
                if (!up.Unitize())
                {
                    up = Vector3d.CrossProduct(d, Math.Abs(d.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis);
                    up = Vector3d.CrossProduct(up, d);
                    up.Unitize();
                }
                return up;
            }
            set => cameraUp = value;
        }

        public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            if (!targetLocation.IsValid || !cameraLocation.IsValid || targetLocation == cameraLocation) return false;
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
            return true;
        }

        /// <summary>Takes over the camera of a projection (the target too: the stand-in keeps it with the camera).</summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            if (projection == null) return false;
            CameraLocation = projection.CameraLocation;
            CameraTarget = projection.TargetPoint;
            cameraUp = projection.CameraUp;
            Camera35mmLensLength = projection.Camera35mmLensLength;
            Size = projection.ScreenPortSize;
            return true;
        }
    }

    /// <summary>A view window of the document, holding one viewport.</summary>
    public class RhinoView
    {
        private readonly ViewTable table;

        internal RhinoView(ViewTable table, string title, Size size, bool floating)
        {
            this.table = table;
            MainViewport = new RhinoViewport { Name = title, Size = size };
            Floating = floating;
        }

        public RhinoViewport MainViewport { get; }
        public bool Maximized { get; set; }
        public bool Floating { get; set; }
        public int RedrawCount { get; private set; }

        public Size Size
        {
            get => MainViewport.Size;
            set => MainViewport.Size = value;
        }

        public void Redraw() => RedrawCount++;

        /// <summary>Removes the view from the document.</summary>
        public bool Close() => table.Remove(this);
    }

    /// <summary>The document's views; a new document has one perspective view, active.</summary>
    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> views = new List<RhinoView>();
        private RhinoView active;

        internal ViewTable()
        {
            active = new RhinoView(this, "Perspective", new Size(1000, 600), false);
            views.Add(active);
        }

        public RhinoView ActiveView
        {
            get => active;
            set { if (value != null && views.Contains(value)) active = value; }
        }

        /// <summary>Opens a view with a perspective camera of the given window size; it becomes the active view.</summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            if (position.Width <= 0 || position.Height <= 0) return null;
            var view = new RhinoView(this, title, position.Size, floating);
            views.Add(view);
            active = view;
            return view;
        }

        internal bool Remove(RhinoView view)
        {
            if (!views.Remove(view)) return false;
            if (active == view) active = views.Count > 0 ? views[0] : null;
            return true;
        }

        public IEnumerator<RhinoView> GetEnumerator() => views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    using Rhino.Display;

    /// <summary>A copy of a viewport's projection: camera, target, up, lens and screen size.</summary>
    public class ViewportInfo
    {
        public ViewportInfo(RhinoViewport rhinoViewport)
        {
            CameraLocation = rhinoViewport.CameraLocation;
            TargetPoint = rhinoViewport.CameraTarget;
            CameraUp = rhinoViewport.CameraUp;
            Camera35mmLensLength = rhinoViewport.Camera35mmLensLength;
            ScreenPortSize = rhinoViewport.Size;
        }

        public Point3d CameraLocation { get; }
        public Point3d TargetPoint { get; }
        public Vector3d CameraDirection => TargetPoint - CameraLocation;
        public Vector3d CameraUp { get; }
        public double Camera35mmLensLength { get; }
        public Size ScreenPortSize { get; }
    }

    /// <summary>A named view: here only the projection of the viewport it was made from.</summary>
    public class ViewInfo
    {
        public ViewInfo(RhinoViewport rhinoViewport) { Viewport = new ViewportInfo(rhinoViewport); }

        public ViewportInfo Viewport { get; }
    }
}
