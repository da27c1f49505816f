// Stand-in for the Overpass / Nominatim / Streetside metadata servers, written for this project's callers:
// the Streetside bubble-metadata part, answered from data/streetside.json
// (a JSON array of {"id","lat","lon","heading","pitch","roll","cd"}).
//
// Request (sent by the plug-in's StreetsideApiClient; doubles in invariant culture):
//   GET /streetside?south=S&west=W&north=N&east=E[&count=N]
// Answer: a JSON array in the shape of Bing's bubble metadata, every bubble inside the box (edges included),
// sorted by id, at most N of them when count is given:
//   [{"id":300100001,"la":19.3552,"lo":-99.1918,"he":90.0,"pi":-1.5,"ro":0.3,"cd":"2019-05-01T10:00:00"}, ...]
//   id = bubble id, la/lo = latitude/longitude, he/pi/ro = heading/pitch/roll in degrees, cd = capture date.
// A missing or unreadable parameter, or south > north / west > east, is a 400 with a text error.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight.Stubs.MapServices
{
    internal sealed class StreetsideHandler
    {
        private readonly List<JObject> _bubbles;

        public StreetsideHandler(string path)
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }; // keep "cd" as written
            _bubbles = JsonConvert.DeserializeObject<JArray>(File.ReadAllText(path), settings).Cast<JObject>().OrderBy(b => (long)b["id"]).ToList();
        }

        public Reply Handle(Dictionary<string, string> query)
        {
            var box = new double[4];
            string[] names = { "south", "west", "north", "east" };
            for (int i = 0; i < 4; i++)
                if (!query.TryGetValue(names[i], out string text) ||
                    !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out box[i]))
                    return Reply.Text(400, "Error: parameter '" + names[i] + "' is missing or not a number.");
            if (box[0] > box[2] || box[1] > box[3])
                return Reply.Text(400, "Error: expected south <= north and west <= east.");
            int count = int.MaxValue;
            if (query.TryGetValue("count", out string c) && (!int.TryParse(c, out count) || count < 0))
                return Reply.Text(400, "Error: count must be a non-negative integer.");

            var result = new JArray(_bubbles
                .Where(b => (double)b["lat"] >= box[0] && (double)b["lat"] <= box[2] &&
                            (double)b["lon"] >= box[1] && (double)b["lon"] <= box[3])
                .Take(count)
                .Select(b => new JObject
                {
                    ["id"] = b["id"], ["la"] = b["lat"], ["lo"] = b["lon"],
                    ["he"] = b["heading"], ["pi"] = b["pitch"], ["ro"] = b["roll"], ["cd"] = b["cd"],
                }));
            return Reply.Json(result.ToString(Formatting.None));
        }
    }
}
