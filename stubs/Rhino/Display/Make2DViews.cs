// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers (the Make2D components): views
// opened, closed and restored on the document's view table, the perspective camera they set up (35 mm lens, target,
// up), ViewportInfo/ViewInfo (the copies of a viewport's projection) and RhinoApp.Wait.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { Perspective = 4 }

    public partial class RhinoViewport
    {
        public string Name { get; set; } = "Perspective";

        /// <summary>35 mm equivalent focal length: tan(half view angle) of the frame's shorter side is 12 / lens.</summary>
        public double Camera35mmLensLength { get; set; } = 50;

        /// <summary>Takes over the camera (location, target, up, lens) and size of a projection.</summary>
        public bool SetViewProjection(Rhino.DocObjects.ViewportInfo projection, bool updateTargetLocation)
        {
            if (projection == null) return false;
            SetCameraLocations(projection.TargetPoint, projection.CameraLocation);
            CameraUp = projection.CameraUp;
            Camera35mmLensLength = projection.Camera35mmLensLength;
            Size = projection.ScreenPortSize;
            return true;
        }
    }

    public partial class RhinoView
    {
        internal Rhino.DocObjects.Tables.ViewTable Table;

        /// <summary>The view's viewport (a model view has one, also its active one).</summary>
        public RhinoViewport MainViewport => ActiveViewport;
        public bool Maximized { get; set; }
        public bool Floating { get; set; }

        public Size Size
        {
            get => ActiveViewport.Size;
            set => ActiveViewport.Size = value;
        }

        /// <summary>Removes the view from its document.</summary>
        public bool Close() => Table != null && Table.Remove(this);
    }
}

namespace Rhino
{
    public static partial class RhinoApp
    {
        /// <summary>Rhino lets pending window messages through here; the stand-in's views have no windows to wait for.</summary>
        public static void Wait() { }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ViewTable : IEnumerable<RhinoView>
    {
        private List<RhinoView> views;

        /// <summary>The open views: the document's first view, then those added.</summary>
        private List<RhinoView> Views => views ?? (views = new List<RhinoView> { ActiveView });

        /// <summary>Opens a view of the given window size (a perspective camera); it becomes the active view.</summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            if (position.Width <= 0 || position.Height <= 0) return null;
            var view = new RhinoView { Table = this, Floating = floating };
            view.ActiveViewport.Name = title;
            view.ActiveViewport.Size = position.Size;
            Views.Add(view);
            ActiveView = view;
            return view;
        }

        internal bool Remove(RhinoView view)
        {
            if (!Views.Remove(view)) return false;
            if (ActiveView == view) ActiveView = Views.FirstOrDefault();
            return true;
        }

        public IEnumerator<RhinoView> GetEnumerator() => Views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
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
