using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using StreetDataInsight.Host;
using StreetDataInsight.Stubs.MapServices;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The map-services stand-in, started once for the Streetside tests; the client reads its address from SDI_STREETSIDE_URL.</summary>
    public sealed class StreetsideServer : IDisposable
    {
        /// <summary>
        /// FindFreePort picks the port at run time, so BaseUrl is only known once Start has run.
        /// </summary>
        private readonly MapServer server = new MapServer();

        public StreetsideServer()
        {
            server.Start(MapServer.FindFreePort());
            // Set in the constructor, so the address is in place before any test in the class
            // calls the Streetside client.
            Environment.SetEnvironmentVariable("SDI_STREETSIDE_URL", server.BaseUrl);
        }

        /// <summary>
        /// The environment variable is left set after the server stops.
        /// </summary>
        public void Dispose() => server.Stop();
    }

    /// <summary>The Street View URL and Streetside browser jobs.</summary>
    public class BrowserJobsTests : IClassFixture<StreetsideServer>
    {
        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(json);
            return runner;
        }

        /// <summary>
        /// The inner bubbleSelected message is written as compact JSON text and stored as a string,
        /// since the page posts text. Heading 90, pitch -2 and roll 0 are fixed, which is why every
        /// logged Camera reads "90,-2,0".
        /// </summary>
        private static string Selected(string key, double lat, double lon) =>
            new JObject { ["webmessage"] = new JObject { ["type"] = "bubbleSelected", ["key"] = key, ["lat"] = lat, ["lon"] = lon, ["heading"] = 90, ["pitch"] = -2, ["roll"] = 0 }.ToString(Newtonsoft.Json.Formatting.None) }.ToString();

        // No short link here: on Mono its lookup leaves a second UI thread running (README), which slows later WinForms tests.
        [Fact]
        public void URL_Deconstructor_reads_built_and_written_links_and_leaves_a_malformed_one_empty()
        {
            // The builder's URL reaches the first deconstructor through the '=b.URL' reference.
            // The second deconstructor gets one readable link and one it can't read, and the
            // unreadable one gives '<null>' on every output.
            var r = Run(@"{ 'components': [
                { 'id': 'b', 'name': 'StreetView | URL Builder', 'inputs': { 'Location': '19.3552,-99.1900', 'Heading': 90, 'Pitch': 10 } },
                { 'id': 'rt', 'name': 'StreetView | URL Deconstructor', 'inputs': { 'URL': '=b.URL' } },
                { 'id': 'd', 'name': 'StreetView | URL Deconstructor', 'inputs': { 'URL': [
                    'https://www.google.com/maps/@19.3554,-99.1900,3a,75y,120.5h,95t/data=!3m4!1e1!3m2!1sQx3bT9vLk2WmYp8RfZcA1g!2e0!6shttps:%2F%2Fstreetviewpixels-pa.googleapis.com%2Fv1%2Fthumbnail%3Fpanoid%3DQx3bT9vLk2WmYp8RfZcA1g',
                    'https://maps.google.com/maps?layer=c&cbll=19.3552&cbp=12,90' ] } } ] }");
            // The round trip drops trailing zeros, so -99.1900 comes back as -99.19. FOV comes
            // back as 90 although the builder was given none.
            Assert.Equal(new[] { "19.3552,-99.19" }, r.Output("rt", "Loc"));
            Assert.Equal(new[] { "90" }, r.Output("rt", "Hdg"));
            Assert.Equal(new[] { "10" }, r.Output("rt", "Pitch"));
            Assert.Equal(new[] { "90" }, r.Output("rt", "FOV"));
            Assert.Equal(new[] { "19.3554,-99.1900", "<null>" }, r.Output("d", "Loc"));
            Assert.Equal(new[] { "Qx3bT9vLk2WmYp8RfZcA1g", "<null>" }, r.Output("d", "PanoID"));
            Assert.Equal(new[] { "120.5", "<null>" }, r.Output("d", "Hdg"));
            // The link's '95t' tilt is read as pitch 95 - 90 = 5, and '75y' as FOV 75.
            Assert.Equal(new[] { "5", "<null>" }, r.Output("d", "Pitch"));
            Assert.Equal(new[] { "75", "<null>" }, r.Output("d", "FOV"));
        }

        [Fact]
        public void Route_Tracker_logs_selected_bubbles_truncates_on_a_return_and_answers_nearby_requests()
        {
            // Bubble 5b lies about 1.5 m from 300100005, under the 5 m logging distance. The final
            // 300100005 is within 10 m of a logged point, so the route is cut back to it.
            string actions = string.Join(",",
                Selected("300100004", 19.3552, -99.19), Selected("300100005", 19.3552, -99.1898),
                Selected("300100005b", 19.35521, -99.18981), // within 5 m of the last: not logged
                Selected("300100006", 19.3552, -99.1896), Selected("300100007", 19.3552, -99.1894),
                Selected("300100005", 19.3552, -99.1898), // back within 10 m of an earlier point: the route is cut there
                @"{ 'webmessage': '{""type"":""requestNearby"",""lat"":19.3552,""lon"":-99.18975}' }");
            // Built by hand rather than through Run, so the SolutionEnd handler is attached before
            // the document first solves.
            var r = new DocumentRunner();
            var logged = new List<int>(); // route length after each solution
            // The expected 0,1,2,3,4,2 means one solution before any action and one per logged
            // selection. Neither the skipped 5b bubble nor the nearby request adds an entry.
            r.Document.SolutionEnd += (s, e) => logged.Add(r.Output("r", "PanoID").Count);
            string printed = r.Run(@"{ 'components': [ { 'id': 'r', 'name': 'StreetSide | Route Tracker',
                'inputs': { 'Location': '19.3557, -99.1900', 'Camera': { 'vector': [90, -5, 0] }, 'Run': true }, 'actions': [" + actions + "] } ] }");

            // Open is static and holds every control not yet disposed in the process, so the last
            // visible one is taken.
            var page = WebView2.Open.Last(w => w.Visible).CoreWebView2;
            Assert.Contains("const INITIAL_LAT     = 19.3552;", page.Html); // centred on the nearest bubble, 300100004
            Assert.Contains("const INITIAL_LON     = -99.19;", page.Html);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 2 }, logged);
            Assert.Equal(new[] { "300100004", "300100005" }, r.Output("r", "PanoID"));
            Assert.Equal(new[] { "19.3552,-99.19", "19.3552,-99.1898" }, r.Output("r", "Loc"));
            Assert.Single(r.Output("r", "Route"));
            Assert.Equal(new[] { "90,-2,0", "90,-2,0" }, r.Output("r", "Camera"));
            Assert.Contains("page received", printed);

            // Bubbles are ordered by distance from 19.3552,-99.18975: 300100005 is about 5 m away,
            // 300100006 about 16 m, 300100004 about 26 m and 300100007 about 37 m.
            var answer = JObject.Parse(page.PostedMessages.Last());
            Assert.Equal("bubblesData", (string)answer["type"]);
            var keys = answer["bubbles"].Select(b => (string)b["key"]).ToList();
            Assert.Equal(new[] { "300100005", "300100006", "300100004", "300100007" }, keys.Take(4));
            Assert.Equal(13, keys.Count); // all the stand-in's bubbles lie within 300 m
            Assert.Contains("{faceId}{tileId}", (string)answer["bubbles"][0]["imageUrl"]);

            // A full recompute with no new messages must leave the route outputs as they were.
            r.Document.NewSolution(true); // a recompute keeps the logged route
            Assert.Equal(new[] { "300100004", "300100005" }, r.Output("r", "PanoID"));
        }

        [Fact]
        public async System.Threading.Tasks.Task Streetside_client_keeps_bubbles_within_the_radius_nearest_first_up_to_the_count()
        {
            // Within 30 m only three bubbles qualify; 300100007, at about 37 m, falls outside. A
            // count of 2 keeps the nearest two.
            var near = await StreetsideApiClient.GetBubblesInAreaAsync(19.3552, -99.18975, 30, 10);
            Assert.Equal(new[] { "300100005", "300100006", "300100004" }, near.Select(b => b.Key));
            var two = await StreetsideApiClient.GetBubblesInAreaAsync(19.3552, -99.18975, 30, 2);
            Assert.Equal(new[] { "300100005", "300100006" }, two.Select(b => b.Key));
            Assert.Equal("2019-05-01T10:00:08", near[0].CapturedAt);
            // 19.3600 lies about 530 m north of the bubbles, beyond the 100 m search.
            Assert.Null(await StreetsideApiClient.GetNearestBubbleAsync(19.3600, -99.1900)); // nothing within 100 m
        }
    }
}
