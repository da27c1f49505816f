/*
 * Checks the map, geocoding, bound and KMZ components by running Grasshopper documents written as
 * JSON through DocumentRunner, then reading their outputs, runtime messages and status text.
 * MapServerFixture starts one local map server for the whole class and points the Overpass URL,
 * the Nominatim URL and XDG_DATA_HOME at it and at a new folder. Because of that, every test in
 * the class shares one server, one request counter and one disk cache. Outputs are read either as
 * strings through Output or as typed values through Values, and point strings are parsed with Pt.
 * One test points the URLs at a closed port and puts them back in a finally block, because
 * environment variables belong to the whole process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using StreetDataInsight.Host;
using StreetDataInsight.Stubs.MapServices;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The stand-in map server, started in-process once; the plug-in's disk cache goes to a fresh folder.</summary>
    public sealed class MapServerFixture : IDisposable
    {
        /// <summary>
        /// RequestCount on this server is shared by every test in the class; the cache test
        /// compares it before and after a repeat run.
        /// </summary>
        public MapServer Server { get; } = new MapServer();
        /// <summary>
        /// The GUID name keeps each test run's cached Overpass responses apart; the cache test
        /// looks under this folder for StreetDataInsight/Overpass.
        /// </summary>
        public string DataHome { get; } = Path.Combine(Path.GetTempPath(), "sdi-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The variables are set here, before any test builds a component, so every component in
        /// the class picks up this server and this cache folder.
        /// </summary>
        public MapServerFixture()
        {
            Server.Start(MapServer.FindFreePort());
            // Overpass gets the full interpreter path, while Nominatim gets only the base URL.
            Environment.SetEnvironmentVariable("SDI_OVERPASS_URL", Server.BaseUrl + "/api/interpreter");
            Environment.SetEnvironmentVariable("SDI_NOMINATIM_URL", Server.BaseUrl);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public void Dispose()
        {
            Server.Stop();
            // An IOException is swallowed so teardown still finishes; that covers a folder never
            // created, since DirectoryNotFoundException derives from IOException.
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        }
    }

    /// <summary>The OpenStreetMap jobs (Overpass and Nominatim through the stand-in server), bounds and KMZ curves.</summary>
    public class OsmJobsTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture map;

        public OsmJobsTests(MapServerFixture map) { this.map = map; }

        /// <summary>
        /// A new runner per document keeps components and messages from carrying over; the disk
        /// cache under DataHome does carry over.
        /// </summary>
        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(json);
            return runner;
        }

        /// <summary>
        /// Finds the output by nickname, flattens its volatile tree in order with nulls filtered
        /// out, and unwraps each GH_Goo&lt;T&gt;; First throws if no output has that nickname, and
        /// Cast throws if the items are another goo type.
        /// </summary>
        private static List<T> Values<T>(DocumentRunner r, string id, string output) =>
            r.Components[id].Params.Output.First(p => p.NickName == output).VolatileData.AllData(true)
                .Cast<GH_Goo<T>>().Select(g => g.Value).ToList();

        /// <summary>
        /// Parses invariant-culture "x,y,z", e.g. "-99.19,19.3552,0" gives Point3d(-99.19, 19.3552,
        /// 0); fewer than three parts throws IndexOutOfRangeException.
        /// </summary>
        private static Point3d Pt(string text)
        {
            var v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(v[0], v[1], v[2]);
        }

        [Fact]
        public void StreetNetwork_builds_streets_per_projection_and_a_repeat_comes_from_the_cache()
        {
            // Two identical builders; the menu action switches the second to Metric, so the same
            // street data is checked in both projections.
            const string doc = @"{ 'components': [
                { 'id': 'pc', 'name': 'OSM | Street Network Builder', 'inputs': { 'Location': '19.3557,-99.1900', 'Radius': 150, 'Run': true } },
                { 'id': 'm', 'name': 'OSM | Street Network Builder', 'inputs': { 'Location': '19.3557,-99.1900', 'Radius': 150, 'Run': true },
                  'actions': [ { 'menu': 'Metric' } ] } ] }";
            var r = Run(doc);
            // StType runs parallel to StNm, one entry per street, so index 3 in StPoly below is
            // Calle Galeana.
            Assert.Equal(new[] { "Andador Las Flores", "Avenida Altavista", "Avenida Insurgentes Sur", "Calle Galeana", "Calle Juárez" }, r.Output("pc", "StNm"));
            Assert.Equal(new[] { "footway", "secondary", "secondary", "residential", "residential" }, r.Output("pc", "StType"));
            // Calle Galeana runs north along lon -99.1906 (Plate Carrée: degrees), the nearest street point is on Avenida Altavista.
            var galeana = Values<Curve>(r, "pc", "StPoly")[3];
            Assert.Equal(-99.1906, galeana.PointAtStart.X, 9);
            Assert.Equal(-99.1906, galeana.PointAtEnd.X, 9);
            // In Plate Carrée the point is (longitude, latitude, 0), in degrees.
            Assert.Equal(new Point3d(-99.19, 19.3552, 0), Pt(r.Output("pc", "PtCoord").Single()));
            // Metric: metres, longitude scaled by cos(latitude of the location).
            var metric = Pt(r.Output("m", "PtCoord").Single());
            // Worked: 19.3552 × 111320 ≈ 2,154,621 m.
            Assert.Equal(19.3552 * 111320, metric.Y, 3);
            // The cosine uses the location's latitude, 19.3557, not the point's 19.3552: -99.19 ×
            // 111320 × 0.94348 ≈ -10.42 million m.
            Assert.Equal(-99.19 * 111320 * Math.Cos(19.3557 * Math.PI / 180), metric.X, 3);

            Assert.NotEmpty(Directory.GetFiles(Path.Combine(map.DataHome, "StreetDataInsight", "Overpass"), "overpass_*.json"));
            // The count from the first run lets the repeat be shown to make no request at all.
            int requests = map.Server.RequestCount;
            var again = Run(doc);
            Assert.Contains("(cached)", again.Components["pc"].Message);
            Assert.Equal(5, again.Output("pc", "StNm").Count);
            // This holds only because xUnit runs the tests of one class one after another, so no
            // other test adds requests in between.
            Assert.Equal(requests, map.Server.RequestCount);
        }

        [Fact]
        public void CityBlocks_closes_the_grid_into_six_blocks_in_degrees_or_falls_back_to_raw_streets()
        {
            // b covers a 300 m grid, open takes a 40 m radius that catches only two crossing
            // streets, and idle has no Run input.
            var r = Run(@"{ 'components': [
                { 'id': 'b', 'name': 'OSM | City Block Builder', 'inputs': { 'Location': '19.3557,-99.1900', 'Radius': 300, 'Run': true } },
                { 'id': 'open', 'name': 'OSM | City Block Builder', 'inputs': { 'Location': '19.3552,-99.1894', 'Radius': 40, 'Run': true } },
                { 'id': 'idle', 'name': 'OSM | City Block Builder', 'inputs': { 'Location': '19.3557,-99.1900', 'Radius': 300 } } ] }");
            var centroids = r.Output("b", "BlkCe").Select(Pt).ToList();
            Assert.Equal(6, centroids.Count);
            Assert.Contains(centroids, c => Math.Abs(c.X + 99.19) < 1e-9 && Math.Abs(c.Y - 19.35575) < 1e-9);
            // Every centroid lies within 0.0018 degrees of longitude -99.19.
            Assert.All(centroids, c => Assert.InRange(c.X, -99.1918, -99.1882));
            foreach (var block in Values<Curve>(r, "b", "BlkPoly"))
            {
                Assert.True(block.IsClosed);
                // Worked: 0.0012 × 0.0011 = 1.32e-6 square degrees for each of the six blocks.
                Assert.Equal(0.0012 * 0.0011, AreaMassProperties.Compute(block).Area, 9); // one grid cell, in square degrees
            }
            // The count is summed over the vertices of all six blocks.
            Assert.Equal(33, r.Output("b", "BlkVe").Count);
            Assert.Equal(new Point3d(-99.19, 19.3552, 0), Pt(r.Output("b", "PtCoord").Single()));

            // Two streets that only cross close nothing: the raw street polylines come back.
            Assert.Contains(r.Messages("open", GH_RuntimeMessageLevel.Remark), m => m.Contains("no closed city blocks"));
            // As a fallback, BlkPoly carries the two street polylines, while BlkCe stays empty.
            Assert.Equal(2, r.Output("open", "BlkPoly").Count);
            Assert.Empty(r.Output("open", "BlkCe"));
            // Without Run the component makes no query; it only shows a ready message.
            Assert.StartsWith("Ready to Execute", r.Components["idle"].Message);
        }

        [Fact]
        public void Geocoding_finds_addresses_after_cleaning_them_and_reports_the_ones_not_found()
        {
            // The second address carries doubled spaces, a tab and padding; its being found shows
            // whitespace is cleaned before the query.
            var r = Run(@"{ 'components': [
                { 'id': 'g', 'name': 'OSM | Geocoding Requester', 'inputs': { 'Site': ['Avenida Insurgentes Sur 1000', ' Calle  Hidalgo\t7 ', 'Calle Inexistente 99'] } },
                { 'id': 'none', 'name': 'OSM | Geocoding Requester', 'inputs': { } } ] }");
            // Each location reads "lat, lon" to six decimals; an address with no match keeps its
            // slot as "<null>", so the list stays aligned with the inputs.
            Assert.Equal(new[] { "19.356000, -99.189550", "19.356100, -99.188350", "<null>" }, r.Output("g", "Loc"));
            Assert.Contains(r.Messages("g", GH_RuntimeMessageLevel.Remark), m => m.StartsWith("1 of 3 address(es) could not be geocoded (no matching results)"));
            // With no Site input the component only waits and reports this message.
            Assert.Equal("Waiting for Site", r.Components["none"].Message);
        }

        [Fact]
        public void Geolocation_returns_address_fields_and_counts_places_not_found_and_bad_coordinates()
        {
            // Branch 0 holds a real location, and branch 1 holds "0,0" and text that is not a
            // coordinate; outputs are flattened across branches into three entries.
            var r = Run(@"{ 'components': [ { 'id': 'g', 'name': 'OSM | Geolocation Requester',
                'inputs': { 'Location': { 'tree': { '0': ['19.3560,-99.18955'], '1': ['0,0', 'not a place'] } } } } ] }");
            Assert.Equal(new[] { "Avenida Insurgentes Sur", "<null>", "<null>" }, r.Output("g", "Road"));
            Assert.Equal("1000", r.Output("g", "Num")[0]);
            Assert.Equal("San Ángel", r.Output("g", "Nbh")[0]);
            Assert.Equal("Ciudad de México", r.Output("g", "City")[0]);
            Assert.Equal(new[] { "node", "2001" }, new[] { r.Output("g", "OsmTy")[0], r.Output("g", "OsmID")[0] });
            // The two entries of branch 1 make up the two counted in the warning, split into not
            // found and failed.
            Assert.Contains(r.Messages("g", GH_RuntimeMessageLevel.Warning), m => m.Contains("2 of 3 location(s)") && m.Contains("1 not found, 1 request(s) failed"));
        }

        [Fact]
        public void Unreachable_services_give_an_error_for_streets_and_failed_requests_for_geocoding()
        {
            // The fixture's URLs are saved so the finally block can restore them for the later
            // tests in the class.
            string overpass = Environment.GetEnvironmentVariable("SDI_OVERPASS_URL"), nominatim = Environment.GetEnvironmentVariable("SDI_NOMINATIM_URL");
            // A port from FindFreePort with no server started on it, so connections to it fail.
            string closed = "http://127.0.0.1:" + MapServer.FindFreePort();
            Environment.SetEnvironmentVariable("SDI_OVERPASS_URL", closed + "/api/interpreter");
            Environment.SetEnvironmentVariable("SDI_NOMINATIM_URL", closed);
            try
            {
                var r = Run(@"{ 'components': [
                    { 'id': 's', 'name': 'OSM | Street Network Builder', 'inputs': { 'Location': '19.3557,-99.1900', 'Radius': 111, 'Run': true } },
                    { 'id': 'g', 'name': 'OSM | Geocoding Requester', 'inputs': { 'Site': 'Calle Madero 1' } } ] }");
                // The street builder reports the failure as an Error, while geocoding reports it
                // as a Remark and a status message.
                Assert.Contains(r.Messages("s", GH_RuntimeMessageLevel.Error), m => m.StartsWith("Could not reach the Overpass API"));
                Assert.Contains(r.Messages("g", GH_RuntimeMessageLevel.Remark), m => m.Contains("(request(s) failed)"));
                Assert.Equal("Geocoding failed", r.Components["g"].Message);
            }
            finally
            {
                // Restoring inside finally keeps later tests pointed at the fixture's server even
                // when an assertion above fails.
                Environment.SetEnvironmentVariable("SDI_OVERPASS_URL", overpass);
                Environment.SetEnvironmentVariable("SDI_NOMINATIM_URL", nominatim);
            }
        }

        [Fact]
        public void BoundBuilder_bound_spans_twice_the_radius_and_rejects_a_swapped_location()
        {
            // bad passes longitude and latitude in swapped order.
            var r = Run(@"{ 'components': [
                { 'id': 'b', 'name': 'GeoData | Bound Builder', 'inputs': { 'Location': '19.3557,-99.1900', 'Radius': 300, 'Zoom': 17 } },
                { 'id': 'bad', 'name': 'GeoData | Bound Builder', 'inputs': { 'Location': '-99.1900,19.3557', 'Radius': 300 } } ] }");
            var c = r.Output("b", "BndCrn").Select(Pt).ToList();
            // Worked: 6371000 × π / 180 ≈ 111,194.9 m per degree on the sphere, not the 111,320 of
            // the street test.
            const double metresPerDegree = 6371000 * Math.PI / 180;
            // c[0] and c[2] are opposite corners, so the span is twice the 300 m radius: about
            // 0.005396 degrees of latitude.
            Assert.Equal(600, (c[2].Y - c[0].Y) * metresPerDegree, 6);
            // The longitude span is widened by 1 / cos(latitude): 600 / (111194.9 × 0.94348) ≈
            // 0.005719 degrees.
            Assert.Equal(600, (c[2].X - c[0].X) * metresPerDegree * Math.Cos(19.3557 * Math.PI / 180), 6);
            Assert.Equal(12, r.Output("b", "TileID").Count);
            Assert.Contains("17/29421/58350", r.Output("b", "TileID"));
            // The rejection comes back as text in the AInf output, not as a runtime message.
            Assert.StartsWith("Error: Formato de ubicación inválido", r.Output("bad", "AInf").Single());
        }

        [Fact]
        public void BoundViewport_follows_the_active_viewport_camera_when_it_moves()
        {
            // The camera changes here stay on the active document's viewport for the rest of the
            // test process.
            var vp = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            // The camera sits 100 units above the origin and looks straight down; the frustum
            // below is 40 by 30 units.
            vp.SetCameraLocations(Point3d.Origin, new Point3d(0, 0, 100));
            vp.SetFrustum(-20, 20, -15, 15, 0.01, 1000);
            var r = Run(@"{ 'components': [ { 'id': 'v', 'name': 'GeoData | Bound Viewport', 'inputs': { 'Run': true } } ] }");
            // The corners run counter-clockwise from the lower left, at the frustum's extents
            // around the target.
            Assert.Equal(new[] { "-20,-15,0", "20,-15,0", "20,15,0", "-20,15,0" }, r.Output("v", "BndCrn"));
            Assert.Equal("5", r.Output("v", "Zoom").Single());

            // Move the camera over the site, 0.004 degrees wide: the next redraw re-solves the component.
            vp.SetCameraLocations(new Point3d(-99.19, 19.3557, 0), new Point3d(-99.19, 19.3557, 100));
            vp.SetFrustum(-0.002, 0.002, -0.0015, 0.0015, 0.01, 1000);
            // The redraw schedules the re-solve, and WaitForScheduled blocks until it has run, so
            // the outputs read below are the new ones.
            RhinoDoc.ActiveDoc.Views.Redraw();
            r.WaitForScheduled();
            var c = r.Output("v", "BndCrn").Select(Pt).ToList();
            Assert.Equal(-99.192, c[0].X, 9);
            Assert.Equal(19.3572, c[2].Y, 9);
            Assert.Equal("18", r.Output("v", "Zoom").Single());
            // The TileCnt output must agree with the number of tile IDs listed.
            Assert.Equal(int.Parse(r.Output("v", "TileCnt").Single()), r.Output("v", "TileID").Count);
        }

        [Fact]
        public void KmzDecoder_reads_the_line_strings_of_doc_kml_and_reports_a_missing_file()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sdi-kmz-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string kmz = Path.Combine(dir, "route.kmz");
            // The archive holds one doc.kml with three placemarks: a line with altitudes, a line
            // inside MultiGeometry with an unparseable "x,y" pair, and a Point, which gives no
            // curve.
            using (var zip = ZipFile.Open(kmz, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("doc.kml").Open()))
                w.Write(@"<kml xmlns='http://www.opengis.net/kml/2.2'><Document>
                    <Placemark><LineString><coordinates>-99.1894,19.3541,10 -99.1894,19.3563,30</coordinates></LineString></Placemark>
                    <Placemark><MultiGeometry><LineString><coordinates>-99.1918,19.3552 x,y -99.1882,19.3552</coordinates></LineString></MultiGeometry></Placemark>
                    <Placemark><Point><coordinates>-99.19,19.3557</coordinates></Point></Placemark></Document></kml>");
            // A folder of the user's named like the KMZ stays as it was: the component unpacks in a temporary folder.
            Directory.CreateDirectory(Path.Combine(dir, "route"));
            // The user's file, in a folder named like the KMZ without its extension, has to
            // survive the decode.
            File.WriteAllText(Path.Combine(dir, "route", "notes.txt"), "mine");
            var r = Run(@"{ 'components': [
                { 'id': 'k', 'name': 'Google | KMZ Curve Decoder', 'inputs': { 'Kmz': '" + kmz.Replace("\\", "/") + @"' } },
                { 'id': 'none', 'name': 'Google | KMZ Curve Decoder', 'inputs': { 'Kmz': '" + dir.Replace("\\", "/") + @"/missing.kmz' } } ] }");
            // Loc gives the midpoint of each two-point line as "lat,lon,alt"; worked: (19.3541 +
            // 19.3563) / 2 = 19.3552 and (10 + 30) / 2 = 20.
            Assert.Equal(new[] { "19.3552,-99.1894,20", "19.3552,-99.19,0" }, r.Output("k", "Loc"));
            // The second line still ends at its last valid pair once "x,y" is skipped; with no
            // altitude given, z is 0.
            Assert.Equal(new Point3d(-99.1882, 19.3552, 0), Values<Curve>(r, "k", "Ply")[1].PointAtEnd);
            Assert.Contains(r.Messages("k", GH_RuntimeMessageLevel.Warning), m => m.Contains("could not be parsed"));
            // The error text carries the literal "File", not the path.
            Assert.Contains("El archivo File no existe.", r.Messages("none", GH_RuntimeMessageLevel.Error));
            // Only the KMZ and the user's notes.txt remain anywhere under dir, so the unpacked KML
            // was not left beside them.
            Assert.Equal(new[] { "notes.txt", "route.kmz" }, Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Where(File.Exists).Select(Path.GetFileName).OrderBy(f => f));
            Directory.Delete(dir, true);
        }
    }
}
