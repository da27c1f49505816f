using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ImageMagick;
using OpenCvSharp;
using Rhino.Geometry;
using StreetDataInsight.Host;
using Xunit;
using Point3d = Rhino.Geometry.Point3d;
using static StreetDataInsight.Tests.GeoJobsTests;

namespace StreetDataInsight.Tests
{
    /// <summary>The image jobs (OpenCV, video, Magick.NET), each run from its example document on the images, video and
    /// shapes under examples/images, and the rules they rest on.</summary>
    public class ImageJobsTests
    {
        // WinForms must start before OpenCV's native library loads, and Magick's native before WinForms (DocumentRunner).
        public ImageJobsTests() => DocumentRunner.StartWinForms();

        private static double[] Numbers(string text) => text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        private static T[] Items<T>(DocumentRunner r, string id, string output) =>
            r.Components[id].Params.Output.First(p => p.NickName == output).VolatileData.AllData(false).Cast<GH_Goo<T>>().Select(g => g.Value).ToArray();

        [Fact]
        public void FovFitter_measures_the_silhouette_above_the_horizon_per_camera_branch()
        {
            var r = RunExample("projection-fov-fitter");
            // The building reaches pitch 30 (row 60 of 180): its first transparent row above is pitch 31, plus 2 of tolerance, doubled.
            Assert.Equal(new[] { "66", "4" }, r.Output("fov", "FOV"));
        }

        [Fact]
        public void FrameSplitter_writes_the_frames_it_seeks_and_their_json_index()
        {
            var r = RunExample("imaging-video-frame-splitter");
            Assert.Equal(new[] { "Frame_0", "Frame_12", "Frame_31" }, r.Output("split", "Name"));   // sorted, de-duplicated, 50 clamped
            Assert.Contains(r.Messages("split", GH_RuntimeMessageLevel.Warning), m => m.Contains("(0-31)"));
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(r.Output("split", "JSON").Single()));
            Assert.Equal(new[] { 0, 12, 31 }, json["frames"].Select(f => (int)f["Frame_Index"]));
            // The frame written for index 12 is the 13th frame of the video, not a neighbour the seek landed on.
            using (var capture = new VideoCapture(Path.Combine(Examples, "images/street.mp4")))
            using (var frame = new Mat())
            using (var written = Cv2.ImRead(r.Output("split", "Img")[1]))
            using (var diff = new Mat())
            {
                for (int i = 0; i <= 12; i++) capture.Read(frame);
                Cv2.Absdiff(frame, written, diff);
                Assert.InRange(Cv2.Mean(diff).Val0, 0, 8);
            }
            Assert.Contains("Video file does not exist.", r.Messages("missing", GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void PerspectiveRectifier_turns_the_reference_into_a_rectangle_and_leaves_bounds_without_one()
        {
            var r = RunExample("imaging-perspective-rectifier");
            var xform = Items<Transform>(r, "rect", "Xform");
            var quad = new[] { new Point3d(20, 10, 0), new Point3d(80, 20, 0), new Point3d(80, 60, 0), new Point3d(20, 70, 0) }.Select(p => xform[0] * p).ToArray();
            Assert.Equal(quad[0].X, quad[3].X, 6);   // the left and right edges of the trapezoid come out vertical
            Assert.Equal(quad[1].X, quad[2].X, 6);
            Assert.Equal(quad[0].Y, quad[1].Y, 6);
            Assert.Equal("False|No references found", r.Output("rect", "Success")[1]);
            Assert.Equal(Transform.Identity.ToString(), xform[1].ToString());
        }

        [Fact]
        public void BitmapWarpViewer_adds_a_textured_material_to_the_document_and_spans_the_boundary()
        {
            int before = Rhino.RhinoDoc.ActiveDoc.Materials.Count;
            var r = RunExample("utilities-bitmap-warp-viewer");
            var material = Rhino.RhinoDoc.ActiveDoc.Materials[before];
            Assert.Equal("images/facade_0.jpg", material.GetTexture(Rhino.DocObjects.TextureType.Bitmap).FileName);
            Assert.Equal(before + 1, Rhino.RhinoDoc.ActiveDoc.Materials.Count);
            Assert.Equal("Brep: 1 face(s), vertices 0,0,0 160,0,0 150,130,0 10,120,0", r.Output("warp", "Srf").Single());
            r.Components["warp"].ExpireSolution(true);                            // the cached material is not added again
            Assert.Equal(before + 1, Rhino.RhinoDoc.ActiveDoc.Materials.Count);
            Assert.Contains("Boundary curve must have exactly 4 segments.", r.Messages("pentagon", GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void CompositionJoiner_writes_a_layered_psd_from_its_worker_thread()
        {
            var r = RunExample("imaging-composition-joiner");
            Assert.Equal("PSD created successfully. Layers: 2, Errors: 0", r.Output("psd", "Stats").Single());
            using (var psd = new MagickImageCollection("/tmp/sdi-composition/facades.psd"))
            {
                // ImageMagick reads the merged image first, then the layers with their labels and offsets (y flipped).
                Assert.Equal(new[] { "", "Layer_1", "Layer_2" }, psd.Select(i => i.GetAttribute("label") ?? ""));
                Assert.Equal(new[] { "240x130+0+0", "160x120+0+10", "160x120+80+0" }, psd.Select(i => i.Page.ToString()));
            }
            Assert.Contains("Number of Image Bounds must match number of Image Paths", r.Messages("mismatch", GH_RuntimeMessageLevel.Error));
        }
    }
}
