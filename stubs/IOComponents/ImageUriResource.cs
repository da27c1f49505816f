// Stand-in for Grasshopper's canvas Image object (IOComponents.ImageUriResource, from the IOComponents library),
// written from StreetDataInsight's caller (ImageArray, which finds it by name): a floating parameter that takes an
// image file path from its wire and shows that image on the canvas.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;

namespace IOComponents
{
    public class ImageUriResource : GH_Param<GH_String>
    {
        public ImageUriResource()
            : base(new GH_InstanceDescription("Image", "Image", "Shows an image file on the canvas", "Params", "Input")) { Access = GH_ParamAccess.item; }

        public override Guid ComponentGuid => new Guid("6a3ef8e2-4c3b-4a3d-9d0f-5f1d0a8b2c11");

        /// <summary>The file the image comes from: the first path collected from the wire.</summary>
        public string FilePath => VolatileData.AllData(true).OfType<GH_String>().Select(s => s.Value).FirstOrDefault();

        public override void CreateAttributes() => m_attributes = new ImageUriAttributes(this);
    }

    /// <summary>The image, at most 200 pixels high, framed; an empty frame while there is no readable image.</summary>
    public class ImageUriAttributes : GH_ObjectAttributes
    {
        private string loadedPath;
        private Image image;

        public ImageUriAttributes(ImageUriResource owner) : base(owner) { }

        private Image Current()
        {
            string path = ((ImageUriResource)Owner).FilePath;
            if (path == loadedPath) return image;
            image?.Dispose();
            image = null;
            loadedPath = path;
            if (File.Exists(path))
                try { using (var fromFile = Image.FromFile(path)) image = new Bitmap(fromFile); } catch (Exception) { }
            return image;
        }

        protected override void Layout()
        {
            var img = Current();
            float h = img == null ? 100 : Math.Min(200, img.Height), w = img == null ? 100 : img.Width * h / img.Height;
            Bounds = new RectangleF(Pivot.X, Pivot.Y, w, h);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires) base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;
            var img = Current();
            graphics.FillRectangle(Brushes.White, Bounds);
            if (img != null) graphics.DrawImage(img, Bounds);
            using (var pen = new Pen(Selected ? Color.Green : Color.Black)) graphics.DrawRectangle(pen, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
        }
    }
}
