// Stand-in for the Overpass / Nominatim / Streetside metadata servers, written for this project's callers:
// the Streetside bubble-metadata part (Bing's GetBubbles.ashx), answered from data/streetside.json
// (a JSON array of {"id","lat","lon","heading","pitch","roll","cd"}).
//
// Request (sent by the plug-in's StreetsideApiClient; doubles in invariant culture; no key asked):
//   GET /mapcontrol/HumanScaleServices/GetBubbles.ashx?n=N&s=S&e=E&w=W[&c=COUNT]
// Answer: a JSON array in the shape of Bing's: first an element with the request's statistics, then every bubble
// inside the box (edges included), nearest to the box centre first, at most COUNT of them when c is given:
//   [{"elapsed":0.0004},{"id":300100004,"la":19.3552,"lo":-99.19,"he":90.0,"pi":-1.5,"ro":0.3,"cd":"2019-05-01T10:00:06"}, ...]
//   id = bubble id, la/lo = latitude/longitude, he/pi/ro = heading/pitch/roll in degrees, cd = capture date.
// A missing or unreadable parameter, or s > n / w > e, is a 400 with a text error.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight.Stubs.MapServices
{
    internal sealed class StreetsideHandler
    {
        public const string BubblesPath = "/mapcontrol/HumanScaleServices/GetBubbles.ashx";

        private readonly List<JObject> _bubbles;

        public StreetsideHandler(string path)
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }; // keep "cd" as written
            _bubbles = JsonConvert.DeserializeObject<JArray>(File.ReadAllText(path), settings).Cast<JObject>().ToList();
        }

        public Reply Handle(Dictionary<string, string> query)
        {
            var watch = Stopwatch.StartNew();
            var box = new double[4];
            string[] names = { "s", "w", "n", "e" };
            for (int i = 0; i < 4; i++)
                if (!query.TryGetValue(names[i], out string text) ||
                    !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out box[i]))
                    return Reply.Text(400, "Error: parameter '" + names[i] + "' is missing or not a number.");
            if (box[0] > box[2] || box[1] > box[3])
                return Reply.Text(400, "Error: expected s <= n and w <= e.");
            int count = int.MaxValue;
            if (query.TryGetValue("c", out string c) && (!int.TryParse(c, out count) || count < 0))
                return Reply.Text(400, "Error: c must be a non-negative integer.");

            double centreLat = (box[0] + box[2]) / 2, centreLon = (box[1] + box[3]) / 2;
            double lonScale = Math.Cos(centreLat * Math.PI / 180.0);
            var found = _bubbles
                .Where(b => (double)b["lat"] >= box[0] && (double)b["lat"] <= box[2] &&
                            (double)b["lon"] >= box[1] && (double)b["lon"] <= box[3])
                .OrderBy(b => Math.Pow((double)b["lat"] - centreLat, 2) + Math.Pow(((double)b["lon"] - centreLon) * lonScale, 2))
                .Take(count)
                .Select(b => new JObject
                {
                    ["id"] = b["id"], ["la"] = b["lat"], ["lo"] = b["lon"],
                    ["he"] = b["heading"], ["pi"] = b["pitch"], ["ro"] = b["roll"], ["cd"] = b["cd"],
                })
                .ToList();
            var result = new JArray(new JObject { ["elapsed"] = watch.Elapsed.TotalSeconds });
            foreach (var bubble in found) result.Add(bubble);
            return Reply.Json(result.ToString(Formatting.None));
        }
    }
}
