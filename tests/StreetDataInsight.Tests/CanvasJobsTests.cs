/*
 * Drives whole documents through DocumentRunner to check components that have their own canvas
 * controls, context menus, dialogs and saved state. Each test builds a single-quoted JSON document
 * of components with inputs and a list of actions (menu clicks, mouse events, typed keys, dialog
 * answers, waits, PNGs, saves, removals). It runs that document on a fresh runner and then reads
 * outputs, runtime messages, component fields or printed reports. Files a test needs are written
 * into a new temporary folder first, and their paths are put into the JSON with forward slashes.
 * FuzzyMatcher is also tested directly, without a runner.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using StreetDataInsight.Host;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The canvas, menu and dialog jobs: components with their own canvas controls, menus, dialogs and saved state.</summary>
    public class CanvasJobsTests
    {
        /// <summary>
        /// A new runner per call, so each test starts with its own document and held-button state.
        /// </summary>
        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(json);
            return runner;
        }

        private static string TempDir()
        {
            // The "N" format gives the GUID as 32 hex digits without dashes, so every call gets a
            // distinct folder name and tests do not share files.
            string dir = Path.Combine(Path.GetTempPath(), "sdi-canvas-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Backslashes in Windows paths would be read as escapes inside the JSON strings, so they
        /// are swapped for forward slashes, which the file APIs also accept.
        /// </summary>
        private static string Json(string path) => path.Replace("\\", "/");

        [Fact]
        public void PathInspector_filters_and_sorts_from_its_menu_and_its_button_reports_the_missing_explorer()
        {
            string dir = TempDir();
            // Sizes are chosen so that sorting by size reverses name order: "Photo 2.jpg" has 20
            // bytes and "photo 10.jpg" has 300.
            File.WriteAllText(Path.Combine(dir, "photo 10.jpg"), new string('x', 300));
            File.WriteAllText(Path.Combine(dir, "Photo 2.jpg"), new string('x', 20));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "n");
            Directory.CreateDirectory(Path.Combine(dir, "scans"));
            string png = Path.Combine(dir, "out", "pi.png");
            // The mouse down and up at (48, 71) from the component's top-left fall on the point
            // the test expects to press the component's button; the error message asserted below
            // is what that press should produce.
            var r = Run($@"{{ 'components': [ {{ 'id': 'pi', 'name': 'Utilities | Path Inspector', 'inputs': {{ 'Directory': '{Json(dir)}' }},
                'actions': [ {{ 'menu': 'Sort by > Size' }}, {{ 'menu': 'File Name filters > Starts with:', 'value': 'photo' }},
                             {{ 'mouse': 'down', 'x': 48, 'y': 71 }}, {{ 'mouse': 'up', 'x': 48, 'y': 71 }}, {{ 'png': '{Json(png)}' }} ] }} ] }}");
            // "Starts with: photo" keeps both photos despite their different capitals and drops
            // notes.txt, and "Sort by > Size" puts the 20-byte file first.
            Assert.Equal(new[] { "Photo 2.jpg", "photo 10.jpg" }, r.Output("pi", "File").Select(Path.GetFileName));
            // The only folder in the directory is "scans".
            Assert.Single(r.Output("pi", "Folder"));
            Assert.Contains(r.Messages("pi", GH_RuntimeMessageLevel.Error), m => m.StartsWith("Error opening path"));
            // The image width is checked to be over 100 pixels. That is the component's drawn
            // width plus the 16-pixel margin on each side that WritePng adds.
            using (var image = new Bitmap(png)) Assert.True(image.Width > 100);
        }

        [Fact]
        public void PathInspector_item_limit_set_in_its_menu_stops_the_listing_with_a_warning()
        {
            string dir = TempDir();
            // Twelve empty files, two more than the limit set through the menu, so the listing
            // must stop early.
            for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(dir, $"f{i}.txt"), "");
            var r = Run($@"{{ 'components': [ {{ 'id': 'pi', 'name': 'Utilities | Path Inspector', 'inputs': {{ 'Directory': '{Json(dir)}' }},
                'actions': [ {{ 'menu': 'Max items:', 'value': 10 }} ] }} ] }}");
            Assert.Equal(10, r.Output("pi", "File").Count);
            Assert.Contains(r.Messages("pi", GH_RuntimeMessageLevel.Warning), m => m.Contains("Item limit reached (10)"));
        }

        [Fact]
        public void Autocomplete_selects_the_typed_match_and_nothing_when_no_value_matches()
        {
            // Málaga is at index 1, which is what the Idx output is expected to give after typing
            // "mal".
            const string values = "'Madrid', 'Málaga', 'Barcelona', 'Almadén'";
            // Each component is clicked at (150, 20) to open its text box before keys are typed.
            // The "\n" presses Enter, which commits the typed text.
            var r = Run($@"{{ 'components': [
                {{ 'id': 'one', 'name': 'Utilities | Autocomplete', 'inputs': {{ 'Values': [{values}] }},
                  'actions': [ {{ 'mouse': 'down', 'x': 150, 'y': 20 }}, {{ 'mouse': 'up', 'x': 150, 'y': 20 }}, {{ 'keys': 'mal\n' }} ] }},
                {{ 'id': 'none', 'name': 'Utilities | Autocomplete', 'inputs': {{ 'Values': [{values}] }},
                  'actions': [ {{ 'mouse': 'down', 'x': 150, 'y': 20 }}, {{ 'mouse': 'up', 'x': 150, 'y': 20 }}, {{ 'keys': 'zzz\n' }} ] }} ] }}");
            Assert.Equal(new[] { "Málaga" }, r.Output("one", "Key"));
            Assert.Equal(new[] { "1" }, r.Output("one", "Idx"));
            // With no value matching "zzz", nothing is selected and the Key output holds a null
            // item.
            Assert.Equal(new[] { "<null>" }, r.Output("none", "Key"));
        }

        [Fact]
        public void FuzzyMatcher_ranks_equal_then_prefix_then_contained_then_scattered_letters_ignoring_case_spaces_and_accents()
        {
            var items = new[] { "Plaza Mayor", "Mayorazgo", "Calle Mayor", "MAYOR", "Martes y ora", "Sol" }.ToList();
            // The expected ranks for "mayor" are as follows. "MAYOR" equals the query once case is
            // ignored. "Mayorazgo" starts with it. "Plaza Mayor" and "Calle Mayor" contain it and
            // keep their input order. "Martes y ora" has the letters scattered in order. "Sol" is
            // dropped.
            Assert.Equal(new[] { "MAYOR", "Mayorazgo", "Plaza Mayor", "Calle Mayor", "Martes y ora" }, FuzzyMatcher.Filter("mayor", items));
            // An empty query returns every item in its original order.
            Assert.Equal(items, FuzzyMatcher.Filter("", items));
            // Normalizing lowers case, strips the accent on "á" and removes spaces, so both
            // strings become the same key.
            Assert.Equal(FuzzyMatcher.Normalize("Málaga Centro"), FuzzyMatcher.Normalize("malagacentro"));
            Assert.Empty(FuzzyMatcher.Filter("xyz", items));
        }

        [Fact]
        public void JsonReader_gives_an_output_per_key_and_reads_panorama_metadata_from_sidecar_files()
        {
            string dir = TempDir();
            // One output per top-level key is expected, in file order, and the array value
            // "surface" gives one item per element.
            File.WriteAllText(Path.Combine(dir, "street.json"), "{ 'name': 'Calle Mayor', 'lanes': 2, 'surface': ['asphalt', 'cobblestone'] }");
            File.WriteAllText(Path.Combine(dir, "panos.json"),
                "{ 'Statistics': { 'n': 3 }, 'PointLists': { 'A': { 'Locations': { '40.4,-3.7': { 'PanoIDs': ['p1', 'p2', 'p3'] } } } } }");
            // Only p1 has full metadata and a depth-map file. p2's metadata has no location, and
            // p3 has no sidecar file at all.
            File.WriteAllText(Path.Combine(dir, "p1_metadata.json"), "{ 'pano_id': 'p1', 'location': '40.41,-3.70', 'date': '02/2024', 'heading': 45, 'success': true }");
            File.WriteAllText(Path.Combine(dir, "p2_metadata.json"), "{ 'pano_id': 'p2', 'site': 'no location' }");
            File.WriteAllText(Path.Combine(dir, "p1_Depthmap.bin"), "d");
            // "keys" reads the plain file. "pano" uses the default panorama reading. "all" also
            // clicks the two removal items, and the expectations below show that this lets p2 and
            // p3 through.
            var r = Run($@"{{ 'components': [
                {{ 'id': 'keys', 'name': 'Utilities | JSON Reader', 'inputs': {{ 'JSON': '{Json(Path.Combine(dir, "street.json"))}' }},
                  'actions': [ {{ 'menu': 'Read and deserialize' }} ] }},
                {{ 'id': 'pano', 'name': 'Utilities | JSON Reader', 'inputs': {{ 'JSON': '{Json(Path.Combine(dir, "panos.json"))}' }},
                  'actions': [ {{ 'menu': 'Read panorama metadata' }} ] }},
                {{ 'id': 'all', 'name': 'Utilities | JSON Reader', 'inputs': {{ 'JSON': '{Json(Path.Combine(dir, "panos.json"))}' }},
                  'actions': [ {{ 'menu': 'Read panorama metadata' }}, {{ 'menu': 'Remove missing files' }}, {{ 'menu': 'Remove incomplete metadata' }} ] }} ] }}");
            Assert.Equal(new[] { "name", "lanes", "surface" }, r.Components["keys"].Params.Output.Select(p => p.Name));
            Assert.Equal(new[] { "asphalt", "cobblestone" }, r.Output("keys", "surface"));
            // By default p2 (incomplete metadata) and p3 (no file) are left out.
            Assert.Equal(new[] { "p1" }, r.Output("pano", "Pano ID"));
            // The fourth output carries a GH_Time. A month-and-year date "02/2024" is expected to
            // become the 15th of that month.
            Assert.Equal(new DateTime(2024, 2, 15), ((Grasshopper.Kernel.Types.GH_Time)r.Components["pano"].Params.Output[3].VolatileData.AllData(true).Cast<object>().Single()).Value);
            Assert.EndsWith("p1_Depthmap.bin", r.Output("pano", "Depth Map").Single());
            Assert.Equal(new[] { "p1", "p2", "p3" }, r.Output("all", "Pano ID"));
            // Success is true only for p1. The entries let through by "all" report False.
            Assert.Equal(new[] { "True", "False", "False" }, r.Output("all", "Success"));
        }

        [Fact]
        public void ScriptVariable_is_offered_and_its_type_hint_menu_casts_the_values()
        {
            // The plugin must offer the Script Variable type among the objects it emits.
            Assert.Contains(DocumentRunner.LoadPlugin().EmitObjects(), o => o is ExtraScriptVariable);
            // All four variables take the distance computed by "d". Each applies a different type
            // hint through the menu, except "saved", which is saved and read back into a new
            // instance. "m" is wired to "saved" before that save.
            var r = Run(@"{ 'components': [
                { 'id': 'd', 'name': 'Haversine | GeoDistance', 'inputs': { 'LocA': '19.4326,-99.1332', 'LocB': '19.44,-99.14' } },
                { 'id': 'int', 'name': 'Script Variable', 'source': '=d.Dist', 'actions': [ { 'menu': 'Type Hints > int' } ] },
                { 'id': 'path', 'name': 'Script Variable', 'source': '=d.Dist', 'actions': [ { 'menu': 'Type Hints > File Path' } ] },
                { 'id': 'pt', 'name': 'Script Variable', 'source': '=d.Dist', 'actions': [ { 'menu': 'Type Hints > Point3d' } ] },
                { 'id': 'saved', 'name': 'Script Variable', 'source': '=d.Dist', 'actions': [ { 'save': true } ] },
                { 'id': 'm', 'name': 'Haversine | Distance to Measure', 'inputs': { 'Dist': '=saved' } } ] }");
            double d = double.Parse(r.Output("d", "Dist").Single(), System.Globalization.CultureInfo.InvariantCulture);
            // The int hint rounds the distance to the nearest whole number. It is formatted in the
            // current culture, as Math.Round(d).ToString() is here.
            Assert.Equal(new[] { Math.Round(d).ToString() }, r.Output("int", null));
            Assert.IsType<Grasshopper.Kernel.Types.GH_Integer>(r.FloatingParams["int"].VolatileData.AllData(true).Cast<object>().Single());
            Assert.IsType<Grasshopper.Kernel.Types.GH_String>(r.FloatingParams["path"].VolatileData.AllData(true).Cast<object>().Single());
            // A distance cannot become a Point3d, so the cast gives a null item and an error
            // message on the variable.
            Assert.Equal(new[] { "<null>" }, r.Output("pt", null));
            Assert.Contains(r.FloatingParams["pt"].RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.Contains("to Point3d"));
            // Save moves the recipients of the old variable to the new instance before removing
            // the old one, so "m" still gets a value.
            Assert.Single(r.Output("m", "Ms"));   // still fed by the saved variable
        }

        [Fact]
        public void ImageArray_outputs_a_preview_per_readable_image_and_shows_each_on_the_canvas()
        {
            string dir = TempDir();
            var files = new[] { "tall.png", "small.png" }.Select(f => Json(Path.Combine(dir, f))).ToList();
            // 120×300 and 60×40 images, so their scaled previews can be told apart.
            using (var tall = new Bitmap(120, 300)) tall.Save(files[0]);
            using (var small = new Bitmap(60, 40)) small.Save(files[1]);
            // A file with a .png name that is not an image. It should be skipped with a warning
            // and produce no output.
            File.WriteAllText(Path.Combine(dir, "broken.png"), "not an image");
            var r = Run($@"{{ 'components': [ {{ 'id': 'arr', 'name': 'Utilities | Image Resource Array',
                'inputs': {{ 'Image': ['{files[0]}', '{Json(Path.Combine(dir, "broken.png"))}', '{files[1]}'], 'Count': 3 }} }} ] }}");
            var outputs = r.Components["arr"].Params.Output;
            // Three images are given but one is unreadable, so two outputs are expected.
            Assert.Equal(2, outputs.Count);
            // The tall image is expected as a new file under a GH_ImageArray folder whose name
            // ends "_tall.png". The small one keeps its original path.
            Assert.EndsWith("_tall.png", r.Output("arr", outputs[0].Name).Single());
            Assert.Contains("GH_ImageArray/", r.Output("arr", outputs[0].Name).Single());
            Assert.Equal(files[1], r.Output("arr", outputs[1].Name).Single());
            Assert.Contains(r.Messages("arr", GH_RuntimeMessageLevel.Warning), m => m.Contains("broken.png"));
            var shown = r.Document.Objects.OfType<IOComponents.ImageUriResource>().ToList();
            Assert.Equal(2, shown.Count);
            shown[0].Attributes.PerformLayout();
            // The tall preview is drawn at 80×200, which keeps the 120:300 (2:5) shape of the
            // source at two thirds of its size.
            Assert.Equal(new SizeF(80, 200), shown[0].Attributes.Bounds.Size);
        }

        /// <summary>
        /// Shared component spec for the three Joystick tests, with its origin at (100, 0, 0).
        /// </summary>
        private const string Joystick = "'id': 'joy', 'name': 'Navigation | Joystick Controller', 'inputs': { 'Origin': { 'point': [100, 0, 0] } }";

        [Fact]
        public void Joystick_drag_menus_settings_dialog_and_saved_state_set_the_position()
        {
            string dir = TempDir();
            // First, toggling "Auto Return To Center" leaves the stick where it was dropped. The
            // drag then goes from (61, 34) to (67, 30). Next the axis lock is clicked, and a
            // double-click opens the settings dialog, which is answered OK with max radius 10 and
            // a PNG of the dialog. The last action saves and reads the component back, so the
            // assertions check the state that survived.
            var r = Run($@"{{ 'components': [ {{ {Joystick},
                'actions': [ {{ 'menu': 'Auto Return To Center' }},
                             {{ 'mouse': 'down', 'x': 61, 'y': 34 }}, {{ 'mouse': 'move', 'x': 67, 'y': 30 }}, {{ 'mouse': 'up', 'x': 67, 'y': 30 }},
                             {{ 'menu': 'Lock Y Axis' }},
                             {{ 'mouse': 'double', 'x': 61, 'y': 34 }}, {{ 'dialog': 'OK', 'fields': {{ 'txtMaxRadius': '10' }}, 'png': '{Json(Path.Combine(dir, "d.png"))}' }},
                             {{ 'save': true }} ] }} ] }}");
            var joy = (Joystick)r.Components["joy"];
            // The test expects LockX after the "Lock Y Axis" menu click.
            Assert.Equal(JoystickAxisLock.LockX, joy.AxisLock);
            Assert.False(joy.AutoReturnToCenter);
            Assert.Equal(10, joy.MaxRadius);
            // The position is expected to end 5 units from the origin along Y, with X unchanged at
            // 100.
            Assert.Equal(new[] { "100,5,0" }, r.Output("joy", "Position"));
            Assert.True(File.Exists(Path.Combine(dir, "d.png")));
        }

        [Fact]
        public void Joystick_stick_returns_to_centre_on_release_after_moving_the_position_while_held()
        {
            // The 300 ms wait pumps events and scheduled solutions while the button is held. That
            // gives the joystick's timer time to move the position before release.
            var r = Run($@"{{ 'components': [ {{ {Joystick},
                'actions': [ {{ 'mouse': 'down', 'x': 61, 'y': 34 }}, {{ 'mouse': 'move', 'x': 70, 'y': 34 }}, {{ 'wait': 300 }}, {{ 'mouse': 'up', 'x': 70, 'y': 34 }} ] }} ] }}");
            var joy = (Joystick)r.Components["joy"];
            Assert.Equal(0, joy.StickX);
            // The accumulated offset must have grown during the hold, to a value between 1 and 25.
            Assert.InRange(joy.AccumulatedX, 1, 25);
            // Release re-centres the stick, so the amplitude output is zero.
            Assert.Equal(new[] { "0" }, r.Output("joy", "Amplitude"));
        }

        [Fact]
        public void Joystick_orthogonal_mode_keeps_the_dominant_axis_and_an_unknown_saved_lock_is_ignored()
        {
            var r = Run($@"{{ 'components': [ {{ {Joystick},
                'actions': [ {{ 'menu': 'Auto Return To Center' }}, {{ 'menu': 'Orthogonal mode' }},
                             {{ 'mouse': 'down', 'x': 61, 'y': 34 }}, {{ 'mouse': 'move', 'x': 64, 'y': 28 }}, {{ 'mouse': 'up', 'x': 64, 'y': 28 }} ] }} ] }}");
            var joy = (Joystick)r.Components["joy"];
            Assert.Equal(0, joy.StickX);
            Assert.True(joy.StickY > 0.5);

            var chunk = new GH_LooseChunk("Object");
            // An AxisLock value that matches no lock is written. Reading it must leave the lock at
            // None rather than store the unknown value.
            chunk.SetInt32("AxisLock", 7);
            joy.Read(chunk);
            Assert.Equal(JoystickAxisLock.None, joy.AxisLock);
        }

        [Fact]
        public void Trackball_sliders_locks_resets_domains_and_typed_values_survive_a_save()
        {
            // The first run drags the three sliders in turn and clicks two controls at (185, 16)
            // and (201, 34). It drags the first slider again and then double-clicks to open the
            // domain dialog, where the roll domain is set to -30..30. A third-row drag follows,
            // then a save, and the values below are checked after that round trip.
            var r = Run(@"{ 'components': [ { 'id': 'tb', 'name': 'Camera | Trackball Controller',
                'actions': [ { 'mouse': 'down', 'x': 112, 'y': 16 }, { 'mouse': 'move', 'x': 136, 'y': 16 }, { 'mouse': 'up', 'x': 136, 'y': 16 },
                             { 'mouse': 'down', 'x': 112, 'y': 34 }, { 'mouse': 'move', 'x': 100, 'y': 34 }, { 'mouse': 'up', 'x': 100, 'y': 34 },
                             { 'mouse': 'down', 'x': 112, 'y': 52 }, { 'mouse': 'move', 'x': 124, 'y': 52 }, { 'mouse': 'up', 'x': 124, 'y': 52 },
                             { 'mouse': 'down', 'x': 185, 'y': 16 }, { 'mouse': 'up', 'x': 185, 'y': 16 },
                             { 'mouse': 'down', 'x': 136, 'y': 16 }, { 'mouse': 'move', 'x': 150, 'y': 16 }, { 'mouse': 'up', 'x': 150, 'y': 16 },
                             { 'mouse': 'down', 'x': 201, 'y': 34 }, { 'mouse': 'up', 'x': 201, 'y': 34 },
                             { 'mouse': 'double', 'x': 20, 'y': 60 }, { 'dialog': 'OK', 'fields': { 'txtRollMin': '-30', 'txtRollMax': '30' } },
                             { 'mouse': 'down', 'x': 112, 'y': 34 }, { 'mouse': 'move', 'x': 124, 'y': 34 }, { 'mouse': 'up', 'x': 124, 'y': 34 },
                             { 'save': true } ] } ] }");
            var tb = (Trackball_Controller)r.Components["tb"];
            Assert.InRange(tb.SliderValue1, 88, 90);
            Assert.InRange(tb.SliderValue2, 40, 50);
            // The roll slider is expected to stop at 30, the maximum of its new domain.
            Assert.Equal(30, tb.SliderValue3);
            Assert.True(tb.Radio1[0]);
            Assert.Equal(-30, tb.RollDomain.Min);
            // The camera output's last number is the roll, so it reads 30.
            Assert.EndsWith(",30", r.Output("tb", "Camera").Single());

            // A second document checks typed values. The double-click at (80, 52) opens a text
            // box, and "500" plus Enter is typed into it before the first slider is dragged.
            r = Run(@"{ 'components': [ { 'id': 'tb', 'name': 'Camera | Trackball Controller',
                'actions': [ { 'mouse': 'double', 'x': 80, 'y': 52 }, { 'keys': '500\n' },
                             { 'mouse': 'down', 'x': 112, 'y': 16 }, { 'mouse': 'move', 'x': 150, 'y': 16 }, { 'mouse': 'up', 'x': 150, 'y': 16 } ] } ] }");
            Assert.StartsWith("141.03", r.Output("tb", "Camera").Single());
            // The typed value and the drag are expected to give a camera output starting with
            // 141.03 and ending ",0,180".
            Assert.EndsWith(",0,180", r.Output("tb", "Camera").Single());
        }

        [Fact]
        public void ViewportColor_sets_the_viewport_background_and_restores_it_when_removed()
        {
            var before = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
            var runner = new DocumentRunner();
            // The colour 30,60,90 is written as the background. The printed report starts with the
            // line that RhinoChanges makes when the background changes.
            string printed = runner.Run(@"{ 'components': [ { 'id': 'vc', 'name': 'Rhino | Viewport Color', 'inputs': { 'Color': '30,60,90' },
                'actions': [ { 'png': '" + Json(Path.Combine(TempDir(), "vc.png")) + "' }, { 'remove': true } ] } ] }");
            Assert.StartsWith("rhino: viewport background 30,60,90", printed);
            Assert.Contains("vc> removed from the document", printed);
            // Removing the component must put back the background that was set before the run.
            Assert.Equal(before, Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);
            // Its wires go with it: what a removed component fed gets nothing more from it.
            var cut = Run(@"{ 'components': [ { 'id': 'l', 'name': 'Haversine | Location ↔ Local Switch', 'inputs': { 'Location': '19.4326,-99.1332' }, 'actions': [ { 'remove': true } ] },
                { 'id': 'g', 'name': 'Haversine | Location ↔ Local Switch', 'inputs': { 'Location': '=l.Local' } } ] }");
            // Removing "l" also cuts its wire to "g", so "g" re-solves with no input and gives
            // nothing.
            Assert.Empty(cut.Output("g", "Local"));
        }
    }
}
