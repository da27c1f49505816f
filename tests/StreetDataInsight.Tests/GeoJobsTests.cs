/*
 * Runs the plug-in's example documents through `DocumentRunner` and checks the values and runtime
 * messages each component leaves on its named outputs. It also pins down the Grasshopper behaviour
 * those components depend on: item iteration, required inputs, text casts and archive round trips.
 * `RunExample` finds the solution folder, reads `examples/<name>.json` and runs it with that
 * folder as its base directory. `Numbers` turns comma-separated output text back into doubles so
 * coordinates can be compared component by component.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using StreetDataInsight.Host;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The first jobs (plug-in load, Haversine, geo/local switches, Helmert, camera vectors, URL builder),
    /// each run from its example document, and the Grasshopper rules they rest on.</summary>
    public class GeoJobsTests
    {
        public static string Examples => Path.Combine(FindRoot(), "examples");

        /// <summary>
        /// Walks up from the test binaries' folder until it reaches the folder holding
        /// `StreetDataInsight.sln`, so the tests must run somewhere below it; if no such folder
        /// exists, `dir` ends up null and `Path.Combine` throws.
        /// </summary>
        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "StreetDataInsight.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static DocumentRunner RunExample(string name)
        {
            var runner = new DocumentRunner();
            // The examples folder is passed as well as the JSON text, presumably so that relative
            // paths inside a document resolve against it.
            runner.Run(File.ReadAllText(Path.Combine(Examples, name + ".json")), Examples);
            return runner;
        }

        /// <summary>
        /// Splits on every comma and parses each piece with the invariant culture, so "1, 2, 3"
        /// gives [1, 2, 3]; the default number style accepts the space left after each comma.
        /// </summary>
        private static double[] Numbers(string text) => text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void Plugin_loads_its_info_and_every_component_with_its_icon()
        {
            var server = DocumentRunner.LoadPlugin();
            Assert.Contains(server.Libraries, l => l.Name == "StreetDataInsight" && l.Icon != null);
            Assert.Equal("SDI", server.CategoryShortNames["StreetDataInsight"]);
            var objects = server.EmitObjects().ToList();
            Assert.Contains(objects, o => o.Name == "Haversine | GeoDistance" && o.SubCategory == "03 | GeoMetrical");
            // Every emitted object is checked, so a component added without a 24x24 icon fails
            // this test.
            Assert.All(objects, o => Assert.NotNull(o.Icon_24x24));
        }

        [Fact]
        public void GeoDistance_measures_great_circle_metres_and_warns_on_a_bad_location()
        {
            var r = RunExample("haversine-geodistance");
            var d = r.Output("dist", "Dist").Select(double.Parse).ToList();
            // The first pair in the example is two identical locations, so its distance must be
            // exactly zero.
            Assert.Equal(0, d[0]);
            Assert.InRange(d[1], 1080, 1100);
            Assert.InRange(d[2], 3.35e6, 3.37e6);
            Assert.Contains(r.Messages("dist", GH_RuntimeMessageLevel.Warning), m => m.Contains("not a location"));
        }

        [Fact]
        public void Distance_and_measure_convert_both_ways_and_skip_zero()
        {
            // 111194.927 m is one degree of arc on a 6,371 km sphere, and 111.195 m is a
            // thousandth of that, so both directions agree on the same radius.
            Assert.Equal(new[] { 1.0, 0.009 }, RunExample("haversine-distance-to-measure").Output("m", "Ms").Select(s => Math.Round(double.Parse(s), 3)));
            Assert.Equal(new[] { 111194.927, 111.195 }, RunExample("haversine-measure-to-distance").Output("d", "Dist").Select(s => Math.Round(double.Parse(s), 3)));
        }

        [Fact]
        public void DivLength_divides_each_street_every_50_metres_oriented_north()
        {
            var r = RunExample("haversine-divlength");
            // Reads the raw output tree rather than `Output` text, because the branch structure
            // and the point coordinates are what is tested.
            var pts = r.Components["div"].Params.Output[0].VolatileData;
            Assert.Equal(2, pts.PathCount);
            var second = pts.get_Branch(1).Cast<GH_Point>().Select(p => p.Value).ToList();
            Assert.Equal(5, second.Count);
            Assert.True(second[1].Y > second[0].Y, "reoriented to the north");
            // Consecutive division points are measured with the same Haversine helper, so the 50 m
            // spacing is checked along the ground rather than in planar units.
            Assert.InRange(GeoUtils.HaversineDistance(second[0], second[1]), 49.9, 50.1);
            Assert.Contains("Empty list or no valid geometry.", r.Messages("bad", GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void PopulateArea_fills_a_block_with_a_grid_and_refuses_an_open_curve()
        {
            var r = RunExample("haversine-populate-area");
            // The example block yields 36 grid points inside it.
            Assert.Equal(36, r.Output("pop", "In").Count);
            Assert.StartsWith("Rectangle", r.Output("pop", "Bnd").Single());
            Assert.Contains("The curve does not have a valid area.", r.Messages("bad", GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void LocationLocalSwitch_gives_metres_about_the_mean_and_inverts_after_the_menu_switch_and_a_save()
        {
            var r = RunExample("haversine-location-local-switch");
            var local = r.Output("toLocal", "Local").Select(Numbers).ToList();
            Assert.Equal(4, local.Count);
            Assert.InRange(local[1][1] - local[0][1], 111.1, 111.3);   // 0.001° north
            // 0.001° of longitude at 19.36°N is 111.195 × cos(19.36°) ≈ 104.9 m, which is why this
            // range is narrower and lower than the northern one.
            Assert.InRange(local[2][0] - local[0][0], 104.8, 105.0);   // 0.001° east at 19.36°N
            Assert.Contains(r.Messages("toLocal", GH_RuntimeMessageLevel.Warning), m => m.Contains("empty string"));
            // The input and output names are read after the menu switch, the save and the reload,
            // so they prove the switched state was restored from the archive.
            Assert.Equal("Local", r.Components["toLocation"].Params.Input[0].Name);   // switched, then saved and read back
            Assert.Equal("Location", r.Components["toLocation"].Params.Output[0].Name);
            var back = r.Output("toLocation", "Location").Select(Numbers).ToList();
            Assert.InRange(back[1][0] - back[0][0], 0.00099, 0.00101);   // the same 0.001° of latitude
            // Back at the real places, still wired after the first switch is saved too.
            Assert.Equal(new[] { 19.3567, -99.19, 10 }, back[1].Select(v => Math.Round(v, 7)));
        }

        [Fact]
        public void DisplaySwap_swaps_the_first_two_values_and_keeps_elevation_when_asked()
        {
            var r = RunExample("location-display-swap");
            var swapped = r.Output("swap", "Swap");
            // The third string shows swapping is symmetric, and the fourth shows an empty input
            // gives an empty output rather than a warning.
            Assert.Equal(new[] { "-99.19, 19.3557", "-99.1332, 19.4326", "19.3557, -99.19", "" }, swapped.Take(4));
            // Degrees-minutes-seconds closed by their own marks, and a minus with zero whole degrees.
            Assert.StartsWith("-79.98222222", swapped[4]);
            Assert.Equal("10, -0.5", swapped[5]);
            Assert.Contains(r.Messages("swap", GH_RuntimeMessageLevel.Warning), m => m.Contains("magnitude"));
            // With elevation kept, the third value passes through unchanged after the swapped
            // pair.
            Assert.Equal("-99.19, 19.3557, 2240", r.Output("keepZ", "Swap").Single());
        }

        [Fact]
        public void Helmert_places_targets_in_the_anchor_system_and_needs_two_anchors()
        {
            var r = RunExample("helmert-system-transform");
            var ce = Numbers(r.Output("h", "Ce")[0]);
            // The centroid lies near (52.5, 55.6), between the anchors, so a centroid taken from
            // the local origin would fall outside both ranges.
            Assert.InRange(ce[0], 52.3, 52.7);   // half way between the anchors, not from the local origin
            Assert.InRange(ce[1], 55.4, 55.8);
            Assert.StartsWith("Success: Scale=1.000", r.Output("h", "Stats").Single());
            // Anchors drawn in kilometres and a target with its own origin: the offset shrinks to kilometres and the
            // transform takes that origin to the same centroid.
            var km = r.Components["km"];
            // Output 2 holds the transform; `AllData(true)` skips nulls and `Single` requires
            // exactly one item.
            var xform = ((GH_Transform)km.Params.Output[2].VolatileData.AllData(true).Cast<object>().Single()).Value;
            var moved = new Rhino.Geometry.Point3d(1, 1, 0);
            moved.Transform(xform);
            Assert.Equal(new[] { 1.05246, 1.0556, 0 }, Numbers(r.Output("km", "Ce").Single()).Select(v => Math.Round(v, 5)));
            // Transforming (1, 1, 0) with that transform must land within 1e-9 of the single point
            // on output 1.
            Assert.True(moved.DistanceTo(((GH_Point)km.Params.Output[1].VolatileData.AllData(true).Cast<object>().Single()).Value) < 1e-9);
            // An example with too few anchors must produce no transform at all.
            Assert.Empty(r.Output("off", "Xform"));
        }

        [Fact]
        public void Camera_vectors_round_trip_through_direction_and_back()
        {
            var r = RunExample("direction-to-camera");
            // Each camera triple is rounded to six places and joined without spaces, so the
            // comparison ignores the component's own number formatting.
            Assert.Equal(new[] { "90,0,0", "45,30,0", "180,-10,15" },
                r.Output("d2c", "Camera").Select(s => string.Join(",", Numbers(s).Select(v => Math.Round(v, 6)))));
            Assert.Empty(r.Output("noFwd", "Camera"));
            var fwd = RunExample("camera-to-direction").Output("c2d", "Fwd").Select(Numbers).ToList();
            // The third argument makes xUnit compare both values rounded to six decimal places.
            Assert.Equal(1, fwd[0][1], 6);   // heading 0 looks north
            Assert.Equal(1, fwd[1][0], 6);   // heading 90 looks east
        }

        [Fact]
        public void UrlBuilder_writes_a_street_view_link_per_location_swapping_lon_lat()
        {
            var r = RunExample("streetview-url-builder");
            var urls = r.Output("url", "URL");
            // The location is written latitude first in `cbll`, then the heading, pitch and other
            // view values follow in `cbp`.
            Assert.Equal("https://maps.google.com/maps?layer=c&cbll=19.3557,-99.19&cbp=18,90,0,90,-10", urls[0]);
            Assert.Contains("cbll=19.3557,-99.189&", urls[1]);
            // The single pitch serves every location, the single heading branch every location branch.
            Assert.EndsWith("cbp=18,180,0,90,-10", urls[1]);
            Assert.Equal("https://maps.google.com/maps?layer=c&cbll=19.4326,-99.1332&cbp=18,90,0,90,-10", urls[2]);
            // A fourth location with no valid value must yield a null item, which `Output` reports
            // as the text "<null>".
            Assert.Equal("<null>", urls[3]);
        }

        // --- The Grasshopper rules these jobs rest on ---

        [Fact]
        public void Item_inputs_iterate_by_longest_list_and_branches_match_by_index()
        {
            var r = new DocumentRunner();
            r.Run(@"{ 'components': [ { 'id': 'd', 'name': 'Haversine | GeoDistance', 'inputs': {
                'LocA': { 'tree': { '0': ['0,0'], '1': ['0,1', '0,2'] } }, 'LocB': ['0,0', '0,0', '0,0'] } } ] }");
            var tree = r.Components["d"].Params.Output[0].VolatileData;
            Assert.Equal(new[] { "{0}", "{1}" }, tree.Paths.Select(p => p.ToString()));
            Assert.Equal(3, tree.get_Branch(0).Count);                          // LocA {0} repeats its one item
            // In branch {1} the third pairing reuses '0,2', the last LocA item, so it repeats
            // 222390 m, the length of two degrees of arc.
            Assert.Equal(new[] { 111195.0, 222390.0, 222390.0 },                // {1} repeats its last item
                tree.get_Branch(1).Cast<GH_Number>().Select(n => Math.Round(n.Value)));
        }

        [Fact]
        public void A_required_input_without_data_stops_the_solve_with_a_warning()
        {
            var r = new DocumentRunner();
            // "not a vector" cannot be cast to a vector, so North collects no data and
            // Grasshopper's standard warning stops the solve before the component runs.
            r.Run("{ 'components': [ { 'id': 'c', 'name': 'Camera | Camera to Direction', 'inputs': { 'North': 'not a vector' } } ] }");
            Assert.Contains("Input parameter North failed to collect data", r.Messages("c", GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void Casts_follow_grasshopper_text_rules()
        {
            // Text is parsed invariantly with exponent notation, so "1.5e3" becomes 1500.0.
            Assert.True(GH_Convert.TryCast(new GH_String("1.5e3"), typeof(double), out object d));
            Assert.Equal(1500.0, d);
            // Braces and spaces around point text are accepted, and `GH_Point` prints its value as
            // "1,2,3".
            Assert.True(GH_Convert.TryCast("{1, 2, 3}", typeof(GH_Point), out object p));
            Assert.Equal("1,2,3", p.ToString());
            Assert.False(GH_Convert.TryCast("north", typeof(GH_Number), out _));
            // Casting a double to int rounds to the nearest integer rather than truncating, so 2.6
            // becomes 3.
            Assert.True(GH_Convert.TryCast(2.6, typeof(int), out object i));
            Assert.Equal(3, i);
        }

        [Fact]
        public void Archive_round_trips_a_component_state_through_xml()
        {
            var c = DocumentRunner.Create("GeoMetrical | Location ↔ Display Swap");
            var menu = new System.Windows.Forms.ContextMenuStrip();
            c.AppendMenuItems(menu);
            // Clicking "Remove elevation (Z)" changes the component state that `Write` then stores
            // under "RemoveElevation".
            menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().First(m => m.Text == "Remove elevation (Z)").PerformClick();
            var chunk = new GH_LooseChunk("Component");
            c.Write(chunk);
            var read = new GH_LooseChunk("Component");
            // Writing to one chunk and reading the serialized XML into a fresh chunk proves the
            // values survive the text form, not just the in-memory chunk.
            read.Deserialize_Xml(chunk.Serialize_Xml());
            Assert.False(read.GetBoolean("RemoveElevation"));
            // PreserveStructure must still be true after the click, so the menu item changes only
            // the elevation setting.
            Assert.True(read.GetBoolean("PreserveStructure"));
        }
    }
}
