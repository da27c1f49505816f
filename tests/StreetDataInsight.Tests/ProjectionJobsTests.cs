/*
 * Runs the panorama projection and Make2D components through DocumentRunner documents and checks
 * their outputs. Grid paints a known equirectangular panorama into a temporary folder that is
 * fresh for each test instance. Each test writes its document with single quotes, and Run passes
 * it through Json before the runner executes it. Results are read back by component id and output
 * name. Image outputs are sampled with AssertColour. Make2D curves are turned into frame
 * coordinates by Points.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using StreetDataInsight.Host;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>
    /// Panorama projections on OpenGL (Custom Gnomonic, Inverse Gnomonic, Gnomonic Batch, UV Offset, Tiny Planet) and the
    /// Make2D line drawings. The panorama is a 512×256 grid painted per 45° of heading (red at 0°, yellow at 90°, cyan at
    /// 180°, magenta at -90°...), lighter above 30° of elevation and darker below -30°; pixels are checked at known directions.
    /// </summary>
    public class ProjectionJobsTests
    {
        /// <summary>
        /// Entry k is the colour for headings nearest k·45°. Index 0 is 0°, 4 is ±180° and 6 is
        /// -90°.
        /// </summary>
        private static readonly Color[] Sector =
        {
            Color.FromArgb(220, 30, 30), Color.FromArgb(240, 140, 20), Color.FromArgb(230, 220, 30), Color.FromArgb(30, 180, 40),
            Color.FromArgb(30, 200, 220), Color.FromArgb(30, 60, 220), Color.FromArgb(200, 40, 200), Color.FromArgb(150, 150, 150),
        };

        /// <summary>
        /// Rounds to the nearest sector, then folds negatives into 0..7. For example, -90 gives -2,
        /// then -2 % 8 = -2, then +8 gives 6, so magenta. 180 and -180 both land on 4.
        /// </summary>
        private static Color At(double heading) => Sector[(((int)Math.Round(heading / 45)) % 8 + 8) % 8];
        /// <summary>
        /// Moves each channel halfway to white with integer division, so red (220,30,30) becomes
        /// (237,142,142).
        /// </summary>
        private static Color Light(Color c) => Color.FromArgb((c.R + 255) / 2, (c.G + 255) / 2, (c.B + 255) / 2);
        /// <summary>
        /// Halves each channel, so red becomes (110,15,15).
        /// </summary>
        private static Color Dark(Color c) => Color.FromArgb(c.R / 2, c.G / 2, c.B / 2);

        /// <summary>
        /// xUnit builds a new instance per test, so each test writes into its own uniquely named
        /// folder.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sdi-projection-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>The painted panorama (grid lines on the sector borders and every 22.5° of elevation off the horizon).</summary>
        private string Grid()
        {
            // Every call overwrites the same file in this test's folder.
            string path = Path.Combine(dir, "grid.png");
            using (var b = new Bitmap(512, 256, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 512; x++)
                    {
                        // Pixel centres map the full width to longitudes -180..180 and the height
                        // to latitudes 90..-90. Column 256 is about heading 0, column 384 about
                        // heading 90, and row 128 sits at the horizon.
                        double lon = (x + 0.5) / 512 * 360 - 180, lat = 90 - (y + 0.5) / 256 * 180;
                        var c = At(lon);
                        // Only the bands beyond ±30° change shade, so a sample between them must
                        // match At exactly.
                        if (lat > 30) c = Light(c); else if (lat < -30) c = Dark(c);
                        // Black lines fall on columns 32, 96 and so on, which sit near the ±22.5°
                        // sector borders. Samples avoid these lines so resampling never blends two
                        // sectors.
                        b.SetPixel(x, y, x % 64 == 32 || y % 32 == 16 ? Color.Black : c);
                    }
                b.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Quotes are swapped before backslashes are doubled, so Windows paths inside the strings
        /// stay valid JSON escapes.
        /// </summary>
        private static string Json(string s) => s.Replace("'", "\"").Replace("\\", "\\\\");

        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(Json(json));
            return runner;
        }

        /// <summary>
        /// A tolerance of 12 per channel absorbs interpolation. Alpha must be exactly 255, so a
        /// transparent pixel never passes as a colour.
        /// </summary>
        private static bool Near(Color c, Color expected) =>
            Math.Abs(c.R - expected.R) <= 12 && Math.Abs(c.G - expected.G) <= 12 && Math.Abs(c.B - expected.B) <= 12 && c.A == 255;

        private static void AssertColour(Color expected, string image, int x, int y)
        {
            // The bitmap is disposed after each check, so the image file is not kept open between
            // samples.
            using (var b = new Bitmap(image))
            {
                var c = b.GetPixel(x, y);
                Assert.True(Near(c, expected), $"pixel ({x},{y}) of {Path.GetFileName(image)} is {c}, expected {expected}");
            }
        }

        [Fact]
        public void CustomGnomonic_looks_along_the_heading_with_square_pixels_and_saves_inside_a_directory()
        {
            string grid = Grid();
            // The 'png' key asks the runner to save the component's canvas preview to a file,
            // which the check at the end of this test reads.
            var r = Run($"{{ 'components': [ {{ 'id': 'g', 'name': 'Projection | Custom Gnomonic', 'inputs': {{ 'Pano': '{grid}', 'FOV': 90,"
                + $" 'Camera': '90,0,0', 'Width': 320, 'Height': 240, 'Dir': '{dir}', 'Run': true }}, 'png': '{Path.Combine(dir, "canvas.png")}' }} ] }}");
            // Single also asserts that exactly one image path was produced.
            string img = r.Output("g", "Img").Single();
            Assert.Equal(dir, Path.GetDirectoryName(img));
            using (var b = new Bitmap(img)) Assert.Equal(new Size(320, 240), b.Size);
            // Width 320 at FOV 90 gives a focal length of 160 px, the half width divided by tan
            // 45°. Pixel 150 is 10 px left of centre, so it sees almost exactly heading 90.
            AssertColour(At(90), img, 150, 130);           // ahead: heading 90
            AssertColour(At(45), img, 10, 130);            // left edge: 45° to the left
            AssertColour(Light(At(90)), img, 150, 10);     // 36° up
            AssertColour(At(90), img, 150, 40);            // 26.6° up (33.7° if the height were stretched to the FOV)
            // Counts the preview pixels close to the heading-90 colour. More than 5000 means the
            // band is really drawn, not a few stray pixels.
            using (var canvas = new Bitmap(Path.Combine(dir, "canvas.png")))   // the 180 px preview on the component: a yellow band
                Assert.True(Enumerable.Range(0, canvas.Width * canvas.Height).Count(i => Near(canvas.GetPixel(i % canvas.Width, i / canvas.Width), At(90))) > 5000);
        }

        [Fact]
        public void CustomGnomonic_without_a_panorama_gives_an_empty_path()
        {
            // An unreadable panorama still yields one item, an empty string, rather than no
            // output.
            var r = Run("{ 'components': [ { 'id': 'g', 'name': 'Projection | Custom Gnomonic', 'inputs': { 'Pano': '/no/such.png', 'Run': true } } ] }");
            Assert.Equal(new[] { "" }, r.Output("g", "Img"));
        }

        [Fact]
        public void InverseGnomonic_puts_the_view_back_at_its_heading_on_a_transparent_canvas()
        {
            string grid = Grid();
            // The view g looks at heading 0. It is wired into the inverse by reference ('=g.Img')
            // and placed back at heading 90 with the matching 90° FOV.
            var r = Run($"{{ 'components': [ {{ 'id': 'g', 'name': 'Projection | Custom Gnomonic', 'inputs': {{ 'Pano': '{grid}', 'Camera': '0,0,0',"
                + " 'Width': 200, 'Height': 200, 'Run': true } },"
                + $" {{ 'id': 'inv', 'name': 'Projection | Inverse Gnomonic', 'inputs': {{ 'Img': '=g.Img', 'Camera': ['90,0,0'], 'FOV': '90,90,0', 'Dir': '{dir}', 'Run': true }} }} ] }}");
            string pano = r.Output("inv", "Pano").Single();
            using (var b = new Bitmap(pano))
            {
                Assert.Equal(new Size(628, 314), b.Size);   // 2π · (200 / 2 / tan 45°), even, by half
                // Column 157 is a quarter of 628, so it maps to longitude -90, far outside the 90°
                // view.
                Assert.Equal(0, b.GetPixel(157, 150).A);     // heading -90: outside the photo
            }
            // Column 460 maps to about 84°, within a few degrees of the view's centre.
            AssertColour(At(0), pano, 460, 150);             // heading 90 now shows the view's centre (heading 0)
            // Column 400 is about 50°, which is 40° left of centre in the view. Round(-40/45) is
            // -1, so the sample shows the -45 sector.
            AssertColour(At(-45), pano, 400, 150);           // and its left side
        }

        [Fact]
        public void InverseGnomonic_needs_a_rectilinear_FOV_to_run()
        {
            string grid = Grid();
            // Component a has no FOV. Component b asks for 180° horizontally, where tan 90° is
            // unbounded, so both must fail.
            var r = Run($"{{ 'components': [ {{ 'id': 'a', 'name': 'Projection | Inverse Gnomonic', 'inputs': {{ 'Img': ['{grid}'], 'Run': true }} }},"
                + $" {{ 'id': 'b', 'name': 'Projection | Inverse Gnomonic', 'inputs': {{ 'Img': ['{grid}'], 'FOV': '180,90,0', 'Run': true }} }} ] }}");
            Assert.Contains(r.Messages("a", GH_RuntimeMessageLevel.Error), m => m.Contains("FOV"));
            Assert.Contains(r.Messages("b", GH_RuntimeMessageLevel.Error), m => m.Contains("180"));
            // A failed run gives no item at all, unlike the empty string a missing panorama gives.
            Assert.Empty(r.Output("b", "Pano"));
        }

        [Fact]
        public void GnomonicBatch_projects_one_view_per_camera_and_summarises_them_in_JSON()
        {
            string grid = Grid();
            // Panoramas and cameras pair up item by item. The second component, d, has no camera
            // and writes to a subfolder.
            var r = Run($"{{ 'components': [ {{ 'id': 'b', 'name': 'Projection | Gnomonic Batch', 'inputs': {{ 'Pano': ['{grid}', '{grid}', '{grid}'], 'FOV': 90,"
                + $" 'Camera': ['0,0,0', '90,0,0', '180,-40,0'], 'Width': 320, 'Height': 180, 'Dir': '{dir}', 'Run': true }} }},"
                + $" {{ 'id': 'd', 'name': 'Projection | Gnomonic Batch', 'inputs': {{ 'Pano': ['{grid}'], 'Width': 64, 'Height': 64, 'Dir': '{Path.Combine(dir, "d")}', 'Run': true }} }} ] }}");
            var views = r.Output("b", "Img");
            Assert.Equal(3, views.Count);
            AssertColour(At(0), views[0], 150, 80);
            AssertColour(At(90), views[1], 150, 80);
            // The centre of the third view looks 40° down, past the -30° band, so it sees the
            // darkened cyan.
            AssertColour(Dark(At(180)), views[2], 150, 80);
            // The JSON output is a file path, read from disk here.
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(r.Output("b", "JSON").Single()));
            Assert.Equal(3, (int)json["ProjectionSummary"]["TotalProjections"]);
            Assert.Equal(-40, (double)json["Projections"][2]["Configuration"]["Camera"]["Pitch"]);
            Assert.Equal(views[1], (string)json["Projections"][1]["OutputImage"]);
            AssertColour(At(90), r.Output("d", "Img").Single(), 30, 30);   // no camera: heading 90
        }

        [Fact]
        public void EquirectangularUVOffset_recentres_the_panorama_on_the_heading()
        {
            string grid = Grid();
            var r = Run($"{{ 'components': [ {{ 'id': 'uv', 'name': 'Projection | Equirectangular UV Offset', 'inputs': {{ 'Pano': ['{grid}'],"
                + $" 'Camera': ['90,0,0'], 'Dir': '{dir}', 'Run': true }} }} ] }}");
            string img = r.Output("uv", "Img").Single();
            Assert.Equal(dir, Path.GetDirectoryName(img));
            using (var b = new Bitmap(img)) Assert.Equal(new Size(512, 256), b.Size);
            AssertColour(At(90), img, 256, 128);             // the centre looks at heading 90
            // The 512 px span covers 360°, so a 90° shift moves heading 0 by 128 px, from the
            // centre 256 to 128.
            AssertColour(At(0), img, 128, 128);              // heading 0 moved a quarter to the left
            // Row 20 lies at about 75° latitude, inside the light band.
            AssertColour(Light(At(90)), img, 256, 20);
        }

        [Fact]
        public void TinyPlanet_looking_down_puts_the_ground_in_the_middle_and_headings_around_it()
        {
            string grid = Grid();
            // Dir is given as a file name here rather than a folder.
            var r = Run($"{{ 'components': [ {{ 'id': 'tp', 'name': 'Projection | Tiny Planet', 'inputs': {{ 'Pano': '{grid}', 'Zoom': 3,"
                + $" 'Camera': '0,-90,0', 'Width': 300, 'Height': 300, 'Dir': '{Path.Combine(dir, "tp.png")}', 'Run': true }} }} ] }}");
            string img = r.Output("tp", "Img").Single();
            AssertColour(At(0), img, 162, 80);               // up: heading 0, 20° above the horizon
            AssertColour(At(90), img, 220, 162);             // right: heading 90
            AssertColour(Dark(At(180)), img, 145, 170);      // just below the nadir: dark ground towards heading 180
        }

        // Make2D: camera at the origin looking along +Y, up +Z. A post straight ahead and a ground square around the camera.
        private const string Scene = "'Geo': [ { 'polyline': [[10,-10,-2],[10,10,-2],[-10,10,-2],[-10,-10,-2]], 'closed': true },"
            + " { 'polyline': [[0,10,-2],[0,10,6]] }, { 'polyline': [[10,0,-2],[10,0,3]] } ], 'O': { 'point': [0,0,0] }";

        /// <summary>
        /// Output 0 holds the drawing frame, output 1 the curves and output 2 each curve's index
        /// into 'Geo': 0 for the square, 1 for the post ahead and 2 for the post at +X. Outputs 1
        /// and 2 must line up item by item. Curve endpoints are projected onto the frame plane and
        /// kept as (x, y, 0).
        /// </summary>
        private static Point3d[] Points(DocumentRunner r, string id, int source)
        {
            var c = r.Components[id];
            var rect = ((GH_Rectangle)c.Params.Output[0].VolatileData.AllData(true).Cast<IGH_Goo>().First()).Value;
            var idx = c.Params.Output[2].VolatileData.AllData(true).Cast<GH_Integer>().Select(i => i.Value).ToList();
            return c.Params.Output[1].VolatileData.AllData(true).Cast<GH_Curve>().Where((g, i) => idx[i] == source)
                .SelectMany(g => new[] { g.Value.PointAtStart, g.Value.PointAtEnd })
                .Select(p => { rect.Plane.ClosestParameter(p, out double x, out double y); return new Point3d(x, y, 0); }).ToArray();
        }

        [Fact]
        public void Make2DEquirectangular_maps_azimuth_and_elevation_the_same_with_and_without_hidden_lines()
        {
            var r = Run($"{{ 'components': [ {{ 'id': 'w', 'name': 'Make2D | Equirectangular', 'inputs': {{ {Scene}, 'Height': 4 }} }},"
                + $" {{ 'id': 'h', 'name': 'Make2D | Equirectangular', 'inputs': {{ {Scene}, 'Height': 4, 'HidLn': true }} }} ] }}");
            foreach (var id in new[] { "w", "h" })
            {
                // The post ahead stands at the frame's middle, from -11.3° to 31° of elevation (4 units per 90°).
                var post = Points(r, id, 1).OrderBy(p => p.Y).ToArray();
                Assert.Equal(0, post[0].X, 6);
                // The post's foot is 2 below and 10 ahead, at -11.3°. That is -11.3/90·4 ≈ -0.503
                // units.
                Assert.Equal(-Math.Atan2(2, 10) / (Math.PI / 2) * 4, post[0].Y, 3);
                Assert.Equal(Math.Atan2(6, 10) / (Math.PI / 2) * 4, post[post.Length - 1].Y, 3);
                // The post at +X is a quarter turn to the right: -90° of azimuth, 4 units from the middle, on the frame's -x side.
                Assert.All(Points(r, id, 2), p => Assert.Equal(-4, p.X, 3));
            }
            // Nothing in this scene hides a post, so the hidden-line run must report no hidden
            // curves.
            Assert.Empty(r.Output("h", "Hidden"));
        }

        [Fact]
        public void Make2DEquirectangular_rejects_a_forward_parallel_to_up()
        {
            // Forward along +Z is parallel to the default up, so no camera frame can be built.
            var r = Run($"{{ 'components': [ {{ 'id': 'e', 'name': 'Make2D | Equirectangular', 'inputs': {{ {Scene}, 'Fwd': {{ 'vector': [0,0,2] }} }} }} ] }}");
            Assert.Contains("Direction and Up are parallel.", r.Messages("e", GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void Make2D_waits_for_its_Compute_button_after_an_upstream_change_unless_automatic()
        {
            // The origin comes from another component's output, so Make2D has an upstream input to
            // react to. The actions parameter adds steps for m only.
            string Doc(string actions) => "{ 'components': [ { 'id': 'cam', 'name': 'Haversine | Location ↔ Local Switch', 'inputs': { 'Location': ['19.3557,-99.1900'] },"
                + " 'actions': [ { 'menu': 'Switch to: Local → Location' } ] },"
                + $" {{ 'id': 'm', 'name': 'Make2D | Equirectangular', 'inputs': {{ {Scene}, 'O': '=cam.Local' }}, 'actions': [ {actions} ] }} ] }}";
            // With no click, Bound still gets one frame but no visible curves are drawn.
            var waiting = Run(Doc(""));
            Assert.Empty(waiting.Output("m", "Visible"));
            Assert.Single(waiting.Output("m", "Bound"));
            // Pressing and releasing at the same canvas point clicks the component's Compute
            // button.
            var clicked = Run(Doc("{ 'mouse': 'down', 'x': 40, 'y': 155 }, { 'mouse': 'up', 'x': 40, 'y': 155 }"));
            Assert.NotEmpty(clicked.Output("m", "Visible"));
            var automatic = Run($"{{ 'components': [ {{ 'id': 'm', 'name': 'Make2D | Equirectangular', 'inputs': {{ {Scene} }},"
                + " 'actions': [ { 'menu': 'Automatic' }, { 'save': true } ] } ] }");
            // The Automatic flag must still be set after the save action.
            Assert.True(((Make2DEquirectangular)automatic.Components["m"]).AutoCompute);
        }

        [Fact]
        public void Make2DTinyPlanet_looking_down_draws_the_ground_as_a_planet_with_posts_outward()
        {
            // Looking straight down with +Y as up and a radius of 4.
            const string down = "'Fwd': { 'vector': [0,0,-1] }, 'Up': { 'vector': [0,1,0] }, 'Rad': 4";
            var r = Run($"{{ 'components': [ {{ 'id': 'w', 'name': 'Make2D | Tiny Planet', 'inputs': {{ {Scene}, {down} }} }},"
                + $" {{ 'id': 'h', 'name': 'Make2D | Tiny Planet', 'inputs': {{ {Scene}, {down}, 'HidLn': true }} }} ] }}");
            foreach (var id in new[] { "w", "h" })
            {
                // Stereographic about the nadir: a point at angle a from straight down lies Rad·tan(a/2) from the middle.
                double Radius(double horizontal, double depth) => 4 * Math.Tan(Math.Atan2(horizontal, depth) / 2);
                var north = Points(r, id, 1).OrderBy(p => p.Y).ToArray();   // the post at +Y goes up the drawing
                Assert.All(north, p => Assert.Equal(0, p.X, 6));
                // The post's foot is 10 out and 2 down, 78.7° from the nadir. The nadir distance
                // is 4·tan(39.35°) ≈ 3.28. Ordering by Y puts that foot first.
                Assert.Equal(Radius(10, 2), north[0].Y, 3);
                var east = Points(r, id, 2).OrderBy(p => p.X).ToArray();    // the post at +X goes right
                Assert.All(east, p => Assert.Equal(0, p.Y, 6));
                // The same radius along +X shows the stereographic mapping turns evenly about the
                // nadir.
                Assert.Equal(Radius(10, 2), east[0].X, 3);
            }
        }
    }
}
