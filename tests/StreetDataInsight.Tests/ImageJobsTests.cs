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

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads the same whatever the machine's
        /// decimal separator is.
        /// </summary>
        private static double[] Numbers(string text) => text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// All items of the named output in tree order across branches, unwrapped from their goo;
        /// Cast throws if the output holds a different goo type.
        /// </summary>
        private static T[] Items<T>(DocumentRunner r, string id, string output) =>
            r.Components[id].Params.Output.First(p => p.NickName == output).VolatileData.AllData(false).Cast<GH_Goo<T>>().Select(g => g.Value).ToArray();

        [Fact]
        public void FovFitter_measures_the_silhouette_above_the_horizon_per_camera_branch()
        {
            // The result has one FOV per camera branch, in branch order.
            var r = RunExample("projection-fov-fitter");
            // The building reaches pitch 30 (row 60 of 180): its first transparent row above is pitch 31, plus 2 of tolerance, doubled.
            Assert.Equal(new[] { "66", "4" }, r.Output("fov", "FOV"));
        }

        [Fact]
        public void FrameSplitter_writes_the_frames_it_seeks_and_their_json_index()
        {
            var r = RunExample("imaging-video-frame-splitter");
            Assert.Equal(new[] { "Frame_0", "Frame_12", "Frame_31" }, r.Output("split", "Name"));   // sorted, de-duplicated, 50 clamped
            // The warning names the valid range, so the video has 32 frames (indices 0 to 31).
            Assert.Contains(r.Messages("split", GH_RuntimeMessageLevel.Warning), m => m.Contains("(0-31)"));
            // The JSON index path comes from the component's own output, so the test reads the
            // file it actually wrote.
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(r.Output("split", "JSON").Single()));
            Assert.Equal(new[] { 0, 12, 31 }, json["frames"].Select(f => (int)f["Frame_Index"]));
            // The frame written for index 12 is the 13th frame of the video, not a neighbour the seek landed on.
            using (var capture = new VideoCapture(Path.Combine(Examples, "images/street.mp4")))
            using (var frame = new Mat())
            using (var written = Cv2.ImRead(r.Output("split", "Img")[1]))
            using (var diff = new Mat())
            {
                // Reading 13 frames in sequence leaves frame index 12 in `frame` without relying
                // on a seek.
                for (int i = 0; i <= 12; i++) capture.Read(frame);
                Cv2.Absdiff(frame, written, diff);
                // Val0 is the mean absolute difference of the first channel only. The bound of 8
                // out of 255 allows for lossy re-encoding of the written image.
                Assert.InRange(Cv2.Mean(diff).Val0, 0, 8);
            }
            // The "missing" component of the example document points at a video that is not there.
            Assert.Contains("Video file does not exist.", r.Messages("missing", GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void PerspectiveRectifier_turns_the_reference_into_a_rectangle_and_leaves_bounds_without_one()
        {
            var r = RunExample("imaging-perspective-rectifier");
            var xform = Items<Transform>(r, "rect", "Xform");
            // The trapezoid corners are mapped through the first bound's transform.
            var quad = new[] { new Point3d(20, 10, 0), new Point3d(80, 20, 0), new Point3d(80, 60, 0), new Point3d(20, 70, 0) }.Select(p => xform[0] * p).ToArray();
            Assert.Equal(quad[0].X, quad[3].X, 6);   // the left and right edges of the trapezoid come out vertical
            Assert.Equal(quad[1].X, quad[2].X, 6);
            Assert.Equal(quad[0].Y, quad[1].Y, 6);
            // The second bound has no reference, so it reports failure and gets the identity
            // transform.
            Assert.Equal("False|No references found", r.Output("rect", "Success")[1]);
            // The transforms are compared as text.
            Assert.Equal(Transform.Identity.ToString(), xform[1].ToString());
        }

        [Fact]
        public void BitmapWarpViewer_adds_a_textured_material_to_the_document_and_spans_the_boundary()
        {
            // The count is taken before the run, so the component's new material is found at index
            // `before`, at the end of the table.
            int before = Rhino.RhinoDoc.ActiveDoc.Materials.Count;
            var r = RunExample("utilities-bitmap-warp-viewer");
            var material = Rhino.RhinoDoc.ActiveDoc.Materials[before];
            Assert.Equal("images/facade_0.jpg", material.GetTexture(Rhino.DocObjects.TextureType.Bitmap).FileName);
            Assert.Equal(before + 1, Rhino.RhinoDoc.ActiveDoc.Materials.Count);
            var surface = Items<Brep>(r, "warp", "Srf").Single();
            // Corners in vertex order: the surface spans the four corners of the boundary curve.
            Assert.Equal("0,0,0 160,0,0 150,130,0 10,120,0", string.Join(" ", surface.Vertices.Select(v => v.Location)));
            r.Components["warp"].ExpireSolution(true);                            // the cached material is not added again
            Assert.Equal(before + 1, Rhino.RhinoDoc.ActiveDoc.Materials.Count);
            // Five segments are refused with a warning rather than an error.
            Assert.Contains("Boundary curve must have exactly 4 segments.", r.Messages("pentagon", GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void CompositionJoiner_writes_a_layered_psd_from_its_worker_thread()
        {
            var r = RunExample("imaging-composition-joiner");
            Assert.Equal("PSD created successfully. Layers: 2, Errors: 0", r.Output("psd", "Stats").Single());
            // This path is fixed by the example document, not a temporary folder of the test.
            using (var psd = new MagickImageCollection("/tmp/sdi-composition/facades.psd"))
            {
                // ImageMagick reads the merged image first, then the layers with their labels and offsets (y flipped).
                Assert.Equal(new[] { "", "Layer_1", "Layer_2" }, psd.Select(i => i.GetAttribute("label") ?? ""));
                // Page is WxH+X+Y. The merged image covers both layers: 80 + 160 = 240 wide, 10 +
                // 120 = 130 tall.
                Assert.Equal(new[] { "240x130+0+0", "160x120+0+10", "160x120+80+0" }, psd.Select(i => i.Page.ToString()));
            }
            // A count mismatch between bounds and paths is an error, not a warning.
            Assert.Contains("Number of Image Bounds must match number of Image Paths", r.Messages("mismatch", GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ContourDetector_traces_each_grey_interval_onto_the_bound_and_shows_the_overlay()
        {
            var r = RunExample("imaging-contour-detector");
            // The first path index separates the two traced shapes, and the second is the image's
            // index.
            var tree = r.Components["cont"].Params.Output[0].VolatileData;
            Assert.Equal(new[] { "{0;0}", "{1;0}" }, tree.Paths.Select(p => p.ToString()));
            // The grey rectangle (pixels x 10..49, y 20..69) comes out as four corners with y flipped onto the 120 x 90 bound.
            ((GH_Curve)tree.get_Branch(0)[0]).Value.TryGetPolyline(out Polyline rectangle);
            // The y flip is 90 − y: pixel row 20 lands at 70 and row 69 at 21.
            Assert.Equal("10,70,0 10,21,0 49,21,0 49,70,0 10,70,0", string.Join(" ", rectangle));
            var circle = ((GH_Curve)tree.get_Branch(1)[0]).Value.GetBoundingBox(true);
            // A circle of radius about 20 gives a box 38 to 42 wide.
            Assert.InRange(circle.Center.X, 84, 86);                                // the circle about (85, 45)
            Assert.InRange(circle.Max.X - circle.Min.X, 38, 42);
            var preview = ((EdgesDetector)r.Components["cont"]).GetProcessedPreviewBitmap();
            // A 120 x 90 image scaled by 1.5 fills the 180 width and leaves 135 of height.
            Assert.Equal(new System.Drawing.Size(180, 135), preview.Size);         // fitted into the 180 x 180 box
            Assert.Contains("Image list and bounds list must have the same length.", r.Messages("mismatch", GH_RuntimeMessageLevel.Warning));
            // A missing first image keeps the second one's contours on its own branch and bound.
            var gap = r.Components["gap"].Params.Output[0].VolatileData;
            Assert.Equal(new[] { "{0;1}" }, gap.Paths.Select(p => p.ToString()));
            // The second image's contours land on its own bound, further right, not on the first
            // bound's place.
            Assert.InRange(((GH_Curve)gap.get_Branch(0)[0]).Value.GetBoundingBox(true).Min.X, 200, 220);
        }

        [Fact]
        public void HistogramViewer_counts_every_pixel_and_keeps_its_dragged_size_and_clicked_channel_through_a_save()
        {
            var r = RunExample("imaging-histogram-viewer");
            var red = r.Output("hist", "Red").Select(double.Parse).ToArray();
            Assert.Equal(256, red.Length);
            // 160 × 120 = 19200, so every pixel is sampled, none skipped.
            Assert.StartsWith("Image: 160×120px | Sampled: 19200/19200", r.Output("hist", "Stats").Single());
            using (var image = new System.Drawing.Bitmap(Path.Combine(Examples, "images/facade_1.jpg")))
            {
                // log10 of how many pixels have red = 130 (the peak), counted here through System.Drawing
                int count = 0;
                for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++) if (image.GetPixel(x, y).R == 130) count++;
                // The red output holds log10 of each bin's count. One decimal of precision allows
                // for two JPEG decoders differing slightly.
                Assert.Equal(Math.Log10(count), red[130], 1);
            }
            var attributes = (ResizableHistogramAttributes)r.Components["hist"].Attributes;   // the instance read back from the save
            Assert.Equal(60, attributes.ExtraWidth);
            Assert.Equal(ChannelOrder.GRB, attributes.m_channelOrder);                       // the click fell on a green bin
            // The width includes the 60 of extra width dragged on the canvas.
            Assert.Equal(411, attributes.Bounds.Width);

            var missing = new DocumentRunner();
            // An inline document. Examples is the base folder for its relative image path.
            missing.Run("{ 'components': [ { 'id': 'h', 'name': 'Imaging | Histogram Viewer', 'inputs': { 'Img': 'images/none.jpg' } } ] }", Examples);
            Assert.Contains("Image file not found or invalid path.", missing.Messages("h", GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void GridBuilder_sizes_rows_by_the_images_they_hold_and_fills_in_the_pattern_drawn_on_the_canvas()
        {
            var r = RunExample("utilities-image-grid-builder");
            // Default pattern: the first images fill the top row, so the bottom row is as tall as the 90-pixel images.
            Assert.Equal(new[] { "0,90,0", "160,90,0", "0,0,0", "160,0,0" }, r.Output("grid", "Pos"));
            // Pattern dragged 0-2-3-1 (down, right, up), kept through a save; gaps of 10.
            Assert.Equal(new[] { 0, 2, 3, 1 }, ((GridBuilder)r.Components["snake"]).LockPattern);
            // Rows 120 tall plus a gap of 10 give 130; images 160 wide plus 10 give 170.
            Assert.Equal(new[] { "0,130,0", "0,0,0", "170,0,0", "170,130,0" }, r.Output("snake", "Pos"));
        }

        [Fact]
        public void KeypointDetector_matches_overlapping_images_and_hides_keypoints_from_its_canvas_button()
        {
            var r = RunExample("imaging-keypoint-detector");
            var lines = Items<Line>(r, "kp", "Matches");
            var relations = r.Output("kp", "Rel");
            // There is one relation per match line, at the same index, so the lines can be
            // filtered by relation below.
            Assert.Equal(lines.Length, relations.Count);
            Assert.Contains("(0, 1)", relations);
            Assert.Contains("(1, 2)", relations);
            // Bound 1 sits 10 right and 6 down of where its picture belongs: every match from 0 to 1 shows that offset.
            Assert.All(lines.Where((l, i) => relations[i] == "(0, 1)"), l => { Assert.Equal(10, l.To.X - l.From.X, 2); Assert.Equal(-6, l.To.Y - l.From.Y, 2); });
            Assert.False(((KeypointDetector)r.Components["kp"]).KeypointsVisible);   // clicked off, kept through the save
            // The preview draws one curve per match and nothing else while keypoints are hidden.
            Assert.Equal("DrawCurve x" + lines.Length, DocumentRunner.PreviewSummary(r.Components["kp"]));
            // The mismatch is reported in the component's message, not as a runtime message.
            Assert.Equal("Images and Bounds count mismatch", r.Components["mismatch"].Message);
        }

        [Fact]
        public void RelationsFilter_splits_the_wired_matches_into_arriving_and_departing_per_bound()
        {
            var r = RunExample("imaging-relations-filter");
            var rel = r.Output("kp", "Rel");
            var tree = r.Components["filter"].Params.Output[0].VolatileData;
            Assert.Equal(rel.Count(x => x == "(0, 1)"), tree.get_Branch(0).Count);   // into bound 1
            Assert.Equal(rel.Count(x => x == "(1, 2)"), tree.get_Branch(1).Count);   // index 5 clamped to bound 2
            // The departing output's second branch holds no matches.
            Assert.Empty(r.Components["filter"].Params.Output[1].VolatileData.get_Branch(1));
            Assert.Equal("Invalid Relations format", r.Components["bad"].Message);
        }

        [Fact]
        public void ImageAligner_moves_the_misplaced_bound_back_onto_its_matches_and_falls_back_on_bad_settings()
        {
            var r = RunExample("imaging-image-aligner");
            var bounds = Items<Rectangle3d>(r, "align", "Bnd");
            // The misplaced bound is undone: 90 − 10 = 80 in x and −6 + 6 = 0 in y.
            Assert.Equal(80, bounds[1].Corner(0).X, 2);     // from (90, -6) to where its picture belongs
            Assert.Equal(0, bounds[1].Corner(0).Y, 2);
            Assert.Equal(160, bounds[2].Corner(0).X, 1);
            Assert.Equal(Transform.Identity.ToString(), Items<Transform>(r, "align", "Xform")[0].ToString());   // the lowest index stays
            Assert.Contains("Invalid JSON settings, using defaults", r.Messages("badSetup", GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void VideoTracker_follows_the_pan_and_its_stop_and_shows_the_features_in_its_window()
        {
            var r = RunExample("imaging-video-tracker");
            // The clip pans 4 pixels a frame for 24 frames, then holds still.
            var motion = r.Output("track", "Motion").Select(double.Parse).ToList();
            // One motion value per frame of the 32-frame clip. Frame 0 has nothing before it.
            Assert.Equal(32, motion.Count);
            Assert.All(motion.Skip(1).Take(24), m => Assert.InRange(m, 3.8, 4.2));
            Assert.All(motion.Skip(25), m => Assert.InRange(m, 0, 0.1));
            // Move is true exactly for frames 1 to 24, the frames of the pan.
            Assert.Equal(Enumerable.Range(0, 32).Select(i => i >= 1 && i <= 24 ? "True" : "False"), r.Output("track", "Move"));
            Assert.Equal(new[] { 0, 0.29, 0.63, 0.96, 1 }, r.Output("track", "Param").Select(s => Math.Round(double.Parse(s), 2)));
            // Last() picks the most recently opened preview window.
            var window = System.Windows.Forms.Application.OpenForms.OfType<PreviewWindow>().Last();
            Assert.Equal("Imaging | Video Tracker", window.Text);
            // The removal runs on the window's UI thread through Invoke.
            window.Invoke(new Action(() => r.Document.RemoveObject(r.Components["track"], false)));   // removing the component closes it
            Assert.True(window.IsDisposed);
            // Without Run, the component only reports the frame count.
            Assert.StartsWith("Ready to Execute:\n32 frames", r.Components["idle"].Message);
        }
    }
}
