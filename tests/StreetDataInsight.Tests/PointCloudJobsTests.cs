/*
 * Tests the point cloud importer, attributes, reduce, depth map decoder, heading aligner and
 * panorama viewer by running them through DocumentRunner. Some tests use example documents through
 * GeoJobsTests.RunExample, and others use JSON built here around files in per-test temporary
 * folders. Sdpc writes cloud JSON with base64 channels and DepthMap writes encoded depth maps, so
 * empty clouds, pixels without a usable plane and maps of the wrong size can be set up exactly.
 * The static constructor moves XDG_CONFIG_HOME to a fresh folder before any test runs, so a
 * gradient that one decoder saves as default and preset is read by a later decoder in the same
 * run. The viewer tests find the open WebView2 by its window title and read the page file it was
 * navigated to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using StreetDataInsight.Host;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The point cloud, depth map and panorama viewer jobs, each run from its example document, and the rules
    /// they rest on, on data made here.</summary>
    public class PointCloudJobsTests
    {
        /// <summary>Grasshopper's gradient presets file lives under the user's application data: here a folder of the tests.</summary>
        static PointCloudJobsTests() =>
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "sdi-pc-tests", "config-" + Guid.NewGuid().ToString("N")));

        private static string TempDir()
        {
            // Each call makes a new GUID-named folder under sdi-pc-tests, so files written by
            // different tests never collide.
            var dir = Path.Combine(Path.GetTempPath(), "sdi-pc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>An SDPC cloud file: xyz (and normals) as planar float32, colours as RGBA bytes.</summary>
        private static string Sdpc(string dir, string file, float[][] pts, string[] schema, float[][] normals = null, byte[][] rgba = null, double[] centroid = null)
        {
            // The planar layout puts all x first, then all y, then all z, each as a float32 in the
            // machine's byte order; e.g. points (0,0,0) and (1,0,0) give x0 x1 y0 y1 z0 z1, which
            // is 24 bytes.
            string Planar(float[][] v) => Convert.ToBase64String(Enumerable.Range(0, 3).SelectMany(a => v.SelectMany(p => BitConverter.GetBytes(p[a]))).ToArray());
            var channels = new JObject { ["xyz"] = Planar(pts) };
            if (normals != null) channels["normals"] = Planar(normals);
            // Colours go into the "rgb" channel as four bytes per point, alpha included.
            if (rgba != null) channels["rgb"] = Convert.ToBase64String(rgba.SelectMany(c => c).ToArray());
            // The schema lists the channels the importer reads; a channel present but not listed
            // is ignored, as the normals test below shows.
            var json = new JObject { ["type"] = "PointCloud", ["sdpc"] = 1, ["name"] = file, ["count"] = pts.Length, ["schema"] = new JArray(schema), ["channels"] = channels };
            // Only when a centroid is passed is it written; the importer then keeps it as given.
            if (centroid != null) json["centroid"] = new JArray(centroid);
            var path = Path.Combine(dir, file);
            File.WriteAllText(path, json.ToString());
            return path;
        }

        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(json);
            return runner;
        }

        [Fact]
        public void Importer_reads_a_collection_and_plain_and_gzipped_clouds_and_refuses_a_file_without_its_type()
        {
            var r = GeoJobsTests.RunExample("pc-importer");
            // Outputs list one entry per cloud in input order, and a collection file contributes
            // each of its clouds.
            Assert.Equal(new[] { "kerb", "facade", "kerb", "facade" }, r.Output("imp", "Name"));
            Assert.Equal(new[] { "Point Cloud (13 points)", "Point Cloud (9 points)", "Point Cloud (13 points)", "Point Cloud (9 points)" }, r.Output("imp", "Cloud"));
            Assert.Equal("8,1,1", r.Output("imp", "Ce")[1]);
            // The heading output exists because the example clouds carry an extra key.
            Assert.Equal(new[] { "92.5", "90", "92.5", "90" }, r.Output("imp", "heading"));   // an extra output per extra key
            Assert.Equal("Invalid format: untyped.json", r.Output("imp", "Stats")[3]);
            Assert.Contains(r.Messages("imp", GH_RuntimeMessageLevel.Warning), m => m.StartsWith("Invalid JSON format in:") && m.EndsWith("untyped.json"));
        }

        [Fact]
        public void Importer_reports_missing_and_empty_files_and_reads_only_the_channels_its_schema_names()
        {
            var dir = TempDir();
            var pts = new[] { new[] { 0f, 0f, 0f }, new[] { 1f, 0f, 0f } };
            // Normals are written but left out of the schema; the second colour has alpha 128, to
            // show alpha is kept.
            string colour = Sdpc(dir, "colour.json", pts, new[] { "xyz", "RGB" }, normals: new[] { new[] { 0f, 0f, 1f }, new[] { 0f, 0f, 1f } },
                rgba: new[] { new byte[] { 10, 20, 30, 255 }, new byte[] { 40, 50, 60, 128 } }, centroid: new[] { 5.0, 6, 7 });
            string empty = Sdpc(dir, "empty.json", new float[0][], new[] { "xyz" });
            string missing = Path.Combine(dir, "missing.json");
            // Braces are doubled for the interpolated string, and every path goes through JValue
            // so backslashes and quotes are JSON-escaped.
            var r = Run($@"{{ 'components': [
                {{ 'id': 'imp', 'name': 'PointCloud | Point Cloud Importer', 'inputs': {{ 'JSON': [{JValue(colour)}, {JValue(empty)}, {JValue(missing)}] }} }},
                {{ 'id': 'attr', 'name': 'PointCloud | Point Cloud Attributes', 'inputs': {{ 'Cloud': '=imp.Cloud' }} }} ] }}");
            // Stats holds one line per input file, in input order, with a different text for
            // success, an empty cloud and an absent file.
            Assert.Equal(new[] { "Imported 1 cloud with 2 points", "Failed: empty.json", "File not found: missing.json" }, r.Output("imp", "Stats"));
            var warnings = r.Messages("imp", GH_RuntimeMessageLevel.Warning);
            Assert.Contains(warnings, m => m.EndsWith("empty.json: Cloud has zero points."));
            Assert.Contains(warnings, m => m == "File not found: " + missing);
            Assert.Equal(new[] { "5,6,7" }, r.Output("imp", "Ce"));   // a given centroid is kept
            Assert.Equal(new[] { "Color [A=255, R=10, G=20, B=30]", "Color [A=128, R=40, G=50, B=60]" }, r.Output("attr", "Color"));
            Assert.Equal(new[] { "0,0,0", "0,0,0" }, r.Output("attr", "Nrm"));   // normals not in the schema are not read
        }

        /// <summary>
        /// Serialises to a double-quoted JSON string literal with escapes; e.g. C:\a becomes
        /// "C:\\a".
        /// </summary>
        private static string JValue(string s) => new JValue(s).ToString(Newtonsoft.Json.Formatting.None);

        [Fact]
        public void Attributes_split_a_branch_of_two_clouds_into_sub_paths()
        {
            var r = GeoJobsTests.RunExample("pc-attributes");
            // Worked: 13 kerb points plus 9 facade points = 22.
            Assert.Equal("2 clouds  |  22 pts", r.Components["attr"].Message);
            var pts = r.Components["attr"].Params.Output[0].VolatileData;
            // The two clouds of one input branch are split into sub-paths {0;0} and {0;1}, in
            // cloud order.
            Assert.Equal(new[] { "{0;0}", "{0;1}" }, pts.Paths.Select(p => p.ToString()));
            Assert.Equal(13, pts.get_Branch(0).Count);
            var colours = r.Output("attr", "Color");
            Assert.Equal("Color [A=255, R=200, G=40, B=40]", colours[0]);
            // Index 13 is the first facade point, since the kerb fills indices 0 to 12.
            Assert.Equal("Color [Black]", colours[13]);                     // the facade has no colours
            Assert.Equal("-1,0,0", r.Output("attr", "Nrm")[13]);
            Assert.All(r.Output("attr", "H"), h => Assert.Equal("False", h));
        }

        [Fact]
        public void Reduce_culls_by_each_method_chosen_in_the_menu()
        {
            var r = GeoJobsTests.RunExample("pc-reduce");
            Assert.Equal(new[] { "13", "9" }, r.Output("random", "OrigCnt"));
            // Worked: 13 / 2 = 6.5 rounds to 6, and 9 / 2 = 4.5 rounds to 4.
            Assert.Equal(new[] { "6", "4" }, r.Output("random", "RedCnt"));    // half, rounded to even
            Assert.Equal(new[] { "12", "9" }, r.Output("outlier", "RedCnt"));  // the kerb's stray point goes
            Assert.Equal(new[] { "7", "6" }, r.Output("pattern", "RedCnt"));   // each cloud its own list at {0;i}
            Assert.Equal(new[] { "12", "7" }, r.Output("indices", "RedCnt"));  // -1 is the last point
        }

        [Fact]
        public void Reduce_keeps_every_point_of_a_cloud_without_a_list_and_refuses_a_zero_radius()
        {
            // The index tree has a branch for {0;0} but none for {0;1}; branch {3} matches no
            // cloud.
            var r = Run(@"{ 'components': [
                { 'id': 'imp', 'name': 'PointCloud | Point Cloud Importer', 'inputs': { 'JSON': [" + JValue(Path.Combine(GeoJobsTests.Examples, "pointcloud", "street_collection.json")) + @"] } },
                { 'id': 'idx', 'name': 'PointCloud | Reduce Point Cloud', 'inputs': { 'Cloud': '=imp.Cloud' },
                  'actions': [ { 'menu': 'Indices' }, { 'inputs': { 'Indx': { 'tree': { '0;0': [0], '3': [1] } }, 'Run': true } } ] },
                { 'id': 'out', 'name': 'PointCloud | Reduce Point Cloud', 'inputs': { 'Cloud': '=imp.Cloud' },
                  'actions': [ { 'menu': 'Outlier' }, { 'inputs': { 'Rad': 0, 'Run': true } } ] } ] }");
            // Worked: the kerb loses its listed index 0, so 13 − 1 = 12, while the facade has no
            // branch and keeps all 9 points.
            Assert.Equal(new[] { "12", "9" }, r.Output("idx", "RedCnt"));
            Assert.Contains(r.Messages("idx", GH_RuntimeMessageLevel.Warning), m => m.StartsWith("Index branch missing for 1 cloud(s) (paths: {0;1})"));
            Assert.Contains("Radius must be > 0.", r.Messages("out", GH_RuntimeMessageLevel.Error));
            // A rejected radius leaves the Cloud output empty rather than passing the input
            // through.
            Assert.Empty(r.Output("out", "Cloud"));
        }
    
        /// <summary>A depth map as DepthMapDecoder reads it: header, a plane index per pixel (row-major), planes (nx, ny, nz, d),
        /// raw deflate and URL-safe base64 without padding, or the plain bytes in standard base64.</summary>
        private static string DepthMap(string dir, string file, int w, int h, Func<int, int, byte> index, float[][] planes, bool deflate = true)
        {
            var raw = new MemoryStream();
            var bw = new BinaryWriter(raw);
            // BinaryWriter writes each field little-endian, in the order the decoder reads them: a
            // byte, plane count, width, height, then a byte.
            bw.Write((byte)8); bw.Write((ushort)planes.Length); bw.Write((ushort)w); bw.Write((ushort)h); bw.Write((byte)8);
            // One byte per pixel, rows top to bottom, so index(i, j) is row i, column j.
            for (int i = 0; i < h; i++) for (int j = 0; j < w; j++) bw.Write(index(i, j));
            // Each plane is written as four float32 values.
            foreach (var p in planes) foreach (var f in p) bw.Write(f);
            var bytes = raw.ToArray();
            if (deflate)
            {
                var packed = new MemoryStream();
                // leaveOpen keeps packed readable after the DeflateStream is disposed, and
                // disposing writes the final deflate block before ToArray.
                using (var d = new DeflateStream(packed, CompressionMode.Compress, true)) d.Write(bytes, 0, bytes.Length);
                bytes = packed.ToArray();
            }
            var text = Convert.ToBase64String(bytes);
            // Only the deflated form gets the URL-safe alphabet without padding; plain bytes stay
            // standard padded base64.
            if (deflate) text = text.TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var path = Path.Combine(dir, file);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// GetField without binding flags finds only public instance fields; for any other name it
        /// returns null and this throws NullReferenceException.
        /// </summary>
        private static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);

        /// <summary>
        /// Builds the component's context menu, opens the "Presets" submenu and counts the entries
        /// whose runtime type is named GradientPreviewMenuItem; the menu is disposed afterwards.
        /// </summary>
        private static int PresetItems(GH_Component decoder)
        {
            using (var menu = new ContextMenuStrip())
            {
                decoder.AppendMenuItems(menu);
                var presets = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Presets");
                return presets.DropDownItems.Cast<ToolStripItem>().Count(i => i.GetType().Name == "GradientPreviewMenuItem");
            }
        }

        [Fact]
        public void DepthMap_decoder_decodes_every_map_and_saves_its_gradient_as_default_and_preset()
        {
            var r = GeoJobsTests.RunExample("depthmap-decoder");
            var images = r.Output("dec", "Img");
            Assert.Equal(2, images.Count);
            using (var png = new Bitmap(images[1])) Assert.Equal(new Size(512, 256), png.Size);
            // Map holds one entry per pixel, summed over both maps.
            Assert.Equal(2 * 512 * 256, r.Output("dec", "Map").Count);
            // Pln lists three normal components per plane, so items 3 to 5 belong to plane 1.
            Assert.Equal(new[] { "0", "0", "1" }, r.Output("dec", "Pln").Skip(3).Take(3));   // plane 1: the ground, facing up
            // Dist holds one distance per plane, and index 1 is the ground plane's.
            Assert.Equal("2.5", r.Output("dec", "Dist")[1]);
            Assert.InRange(double.Parse(r.Output("dec", "Depth")[0], CultureInfo.InvariantCulture), 2.5, 2.501);   // row 0 looks straight down
            var gradient = (GH_Gradient)Field(r.Components["dec"], "gradient");
            Assert.Equal(6, gradient.GripCount);                        // the grip added on the canvas survived the save

            // A new decoder reads the saved default gradient; its menu offers the saved preset beside the two built in.
            var fresh = DocumentRunner.Create("PointCloud | DepthMap Decoder");
            Assert.Equal(6, ((GH_Gradient)Field(fresh, "gradient")).GripCount);
            // Worked: the two built-in presets plus the one saved = 3.
            Assert.Equal(3, PresetItems(fresh));
        }

        [Fact]
        public void DepthMap_decoder_previews_one_map_drops_pixels_without_a_plane_and_reads_plain_bytes()
        {
            var dir = TempDir();
            var planes = new[] { new[] { 0f, 0f, 0f, 0f }, new[] { 0f, 0f, 1f, 2f }, new[] { 1f, 0f, 0f, 3f } };
            // 8x4: row 0 (looking down) the ground, then a wall; pixel (3,5) points at plane 0 and (3,6) at no plane at all
            string a = DepthMap(dir, "a.txt", 8, 4, (i, j) => (byte)(i == 3 && j == 5 ? 0 : i == 3 && j == 6 ? 7 : i == 0 ? 1 : 2), planes);
            string b = DepthMap(dir, "b.txt", 8, 4, (i, j) => 1, planes, deflate: false);
            // Run and the preview index vary between calls; the third file never exists.
            string Doc(bool run, int index) => $@"{{ 'components': [ {{ 'id': 'dec', 'name': 'PointCloud | DepthMap Decoder',
                'inputs': {{ 'DMap': [{JValue(a)}, {JValue(b)}, {JValue(Path.Combine(dir, "none.txt"))}], 'Index': {index}, 'Dir': {JValue(dir)}, 'Run': {run.ToString().ToLower()} }} }} ] }}";

            var preview = Run(Doc(false, 1));
            // In preview only the chosen map is decoded, so this output holds the single branch
            // {0}.
            Assert.Equal(new[] { "{0}" }, preview.Components["dec"].Params.Output[2].VolatileData.Paths.Select(p => p.ToString()));
            // Worked: map b is 8 × 4 = 32 pixels, all on the ground plane.
            Assert.Equal(32, preview.Output("dec", "Depth").Count);       // map b, every pixel on the ground plane
            Assert.StartsWith("Preview time:", preview.Output("dec", "Time")[0]);

            var all = Run(Doc(true, 9));
            // Index 9 lies beyond the three files, so the preview falls back to map 0.
            Assert.Contains("Preview index 9 is out of range. Using index 0.", all.Messages("dec", GH_RuntimeMessageLevel.Warning));
            // An absent file (zero-based index 2) only warns; maps 0 and 1 are still decoded into
            // branches {0} and {1}.
            Assert.Contains(all.Messages("dec", GH_RuntimeMessageLevel.Warning), m => m.StartsWith("File 2 does not exist"));
            Assert.Equal(new[] { "{0}", "{1}" }, all.Components["dec"].Params.Output[1].VolatileData.Paths.Select(p => p.ToString()));
            // Worked: map a drops its 2 unusable pixels, leaving 32 − 2 = 30, and map b adds 32.
            Assert.Equal(30 + 32, all.Output("dec", "Depth").Count);
            using (var png = new Bitmap(all.Output("dec", "Img")[0]))
            {
                // GetPixel takes x (column) first, so (5, 3) is row 3, column 5, left transparent.
                Assert.Equal(0, png.GetPixel(5, 3).A);
                Assert.Equal(0, png.GetPixel(6, 3).A);
                // Its neighbour at column 4 has a usable plane and stays opaque.
                Assert.Equal(255, png.GetPixel(4, 3).A);
            }
        }

        [Fact]
        public void Heading_aligner_turns_each_heading_to_face_the_wall_it_looks_at()
        {
            var r = GeoJobsTests.RunExample("heading-aligner");
            Assert.Equal(new[] { "90", "0", "180", "90", "0", "180" }, r.Output("align", "Hdg"));
            // PlnIdx names the plane each heading was turned to face.
            Assert.Equal(new[] { "2", "3", "5", "2", "3", "5" }, r.Output("align", "PlnIdx"));
        }

        [Fact]
        public void Heading_aligner_passes_headings_through_when_the_map_is_not_512_by_256()
        {
            var dir = TempDir();
            // An 8 by 4 map is not the 512 by 256 size the aligner needs, so it does no alignment.
            string map = DepthMap(dir, "small.txt", 8, 4, (i, j) => 1, new[] { new[] { 0f, 0f, 0f, 0f }, new[] { 1f, 0f, 0f, 3f } });
            var r = Run($@"{{ 'components': [
                {{ 'id': 'dec', 'name': 'PointCloud | DepthMap Decoder', 'inputs': {{ 'DMap': [{JValue(map)}], 'Dir': {JValue(dir)} }} }},
                {{ 'id': 'align', 'name': 'PointCloud | Heading Aligner', 'inputs': {{ 'Map': '=dec.Map', 'Plne': '=dec.Pln', 'Hdg': [-30, 400] }} }} ] }}");
            // Headings still pass through normalised into 0–360: -30 becomes 330, and 400 becomes
            // 40.
            Assert.Equal(new[] { "330", "40" }, r.Output("align", "Hdg"));
            Assert.Equal(new[] { "0", "0" }, r.Output("align", "PlnIdx"));
        }
    
        /// <summary>
        /// Takes the last listed WebView2 whose form title starts with the viewer's name; Last
        /// throws if none is open.
        /// </summary>
        private static WebView2 Viewer() => WebView2.Open.Last(w => w.FindForm()?.Text.StartsWith("PointCloud | Panorama Viewer") == true);

        [Fact]
        public void Panorama_viewer_writes_its_page_with_the_decoded_depth_and_steps_through_the_panoramas()
        {
            var r = new DocumentRunner();
            // The second argument is the directory that relative paths in the example resolve
            // against; the returned string is the printed run log.
            string printed = r.Run(File.ReadAllText(Path.Combine(GeoJobsTests.Examples, "panorama-viewer.json")), GeoJobsTests.Examples);
            var browser = Viewer();
            var page = browser.CoreWebView2;
            Assert.Equal("https://local.panorama/panorama_viewer.html", page.Source);
            // The log shows two navigations to the page, and stepping two panoramas forward wraps
            // the counter back to 1/2.
            Assert.Equal(2, printed.Split('\n').Count(l => l.StartsWith("  page navigated to https://local.panorama/panorama_viewer.html")));
            Assert.EndsWith("[1/2]", browser.FindForm().Text);           // two steps forward wrap round to the first
            Assert.Contains(page.ExecutedScripts, s => s.Contains("textContent='1 / 2'"));

            // MappedPath turns the virtual-host URL into the local page file; IMAGE_PATH is cut
            // out between its single quotes.
            string html = File.ReadAllText(page.MappedPath(page.Source));
            string image = html.Split(new[] { "const IMAGE_PATH = '" }, StringSplitOptions.None)[1].Split('\'')[0];
            // The panorama was copied next to the page byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(GeoJobsTests.Examples, "pointcloud", "panorama.png")),
                File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(page.MappedPath(page.Source)), image)));
            Assert.Contains("const HAS_DEPTH_DATA = true;", html);
            // The DEPTH_DATA object runs from its "=" up to the first ";\n".
            var depth = JObject.Parse(html.Split(new[] { "const DEPTH_DATA = " }, StringSplitOptions.None)[1].Split(new[] { ";\n" }, StringSplitOptions.None)[0]);
            Assert.Equal(512 * 256, ((JArray)depth["map"]).Count);
            // One distance per plane, six here.
            Assert.Equal(new[] { 0, 2.5, 8, 12, 10, 6 }, depth["distance"].Select(d => (double)d));
        }

        [Fact]
        public void Panorama_viewer_skips_a_missing_panorama_and_depth_data_whose_planes_and_distances_disagree()
        {
            var dir = TempDir();
            // Column 7 points at plane 2 and every other pixel at plane 1, so Dist has three
            // values, while the six Pln values below make only two planes.
            string map = DepthMap(dir, "m.txt", 8, 4, (i, j) => (byte)(j == 7 ? 2 : 1), new[] { new[] { 0f, 0f, 0f, 0f }, new[] { 0f, 0f, 1f, 2f }, new[] { 1f, 0f, 0f, 3f } });
            string pano = Path.Combine(GeoJobsTests.Examples, "pointcloud", "panorama.png");
            var r = Run($@"{{ 'components': [
                {{ 'id': 'dec', 'name': 'PointCloud | DepthMap Decoder', 'inputs': {{ 'DMap': [{JValue(map)}], 'Dir': {JValue(dir)} }} }},
                {{ 'id': 'v', 'name': 'PointCloud | Panorama Viewer', 'inputs': {{ 'Pano': [{JValue(pano)}, {JValue(Path.Combine(dir, "none.png"))}],
                    'Map': '=dec.Map', 'Pln': {{ 'tree': {{ '0': [0, 0, 0, 0, 0, 1] }} }}, 'Dist': '=dec.Dist', 'Run': true }} }} ] }}");
            var warnings = r.Messages("v", GH_RuntimeMessageLevel.Warning);
            Assert.Contains("Panorama 0: Mismatch: 2 planes but 3 distances. Skipping depth data.", warnings);
            Assert.Contains("Panorama 1: Invalid or missing file path. Skipping.", warnings);
            var page = Viewer().CoreWebView2;   // a first viewer window loads its page once the browser is ready
            // The page file can be written after Run returns, so this polls every 50 ms for up to
            // 10 seconds before checking it; after a timeout the assertion below fails.
            var until = DateTime.Now.AddSeconds(10);
            while ((page.MappedPath(page.Source) == null || !File.ReadAllText(page.MappedPath(page.Source)).Contains("const HAS_DEPTH_DATA = false;")) && DateTime.Now < until)
                System.Threading.Thread.Sleep(50);
            Assert.Contains("const DEPTH_DATA = null;", File.ReadAllText(page.MappedPath(page.Source)));
        }
    }
}
