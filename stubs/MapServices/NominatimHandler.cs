// Stand-in for the Overpass / Nominatim / Streetside metadata servers, written for this project's callers:
// the Nominatim part, answered from the OSM data.
//   GET /search?q=..&format=json&limit=N&addressdetails=1 -> JSON array of places whose name and address words
//       contain every word of q (case and accent insensitive), best first; [] when nothing matches.
//   GET /reverse?format=json&lat=..&lon=..&zoom=..&addressdetails=1 -> the nearest place with an address
//       (addr:street/addr:housenumber tags, or a named highway; nodes by position, ways by nearest vertex),
//       or {"error":"Unable to geocode"} when none is within 1 km.
// A place is {place_id, licence, osm_type, osm_id, lat, lon (strings), class, type, name, display_name,
// address:{road, house_number, suburb, city, state, postcode, country}, boundingbox}. Address fields a place lacks
// (suburb, city, state, postcode, country) come from the nearest place that has addr:city, as Nominatim's
// hierarchy would give them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight.Stubs.MapServices
{
    /// <summary>
    /// Answers geocoding queries from OSM elements held in memory. The constructor keeps elements
    /// that have an address or a name as places, and keeps elements tagged addr:city as the source
    /// of inherited address fields. Search and Reverse both build each place's address through
    /// Address and its JSON through ToJson. Address looks up the nearest addr:city element again on
    /// every call.
    /// </summary>
    internal sealed class NominatimHandler
    {
        private const double ReverseMaxMeters = 1000.0;
        private static readonly string[] Inherited = { "suburb", "city", "state", "postcode", "country" };

        private readonly List<OsmElement> _places;
        private readonly List<OsmElement> _withCity;

        public NominatimHandler(OsmData osm)
        {
            _places = osm.All.Where(e => e.Tag("addr:street") != null || e.Tag("addr:housenumber") != null ||
                                         (e.Tag("name") != null && (e.Type == "node" || e.Tag("highway") != null || e.Tag("building") != null)))
                             .ToList();
            _withCity = osm.All.Where(e => e.Tag("addr:city") != null).ToList();
        }

        public Reply Search(Dictionary<string, string> query)
        {
            if (!query.TryGetValue("q", out string q)) return Reply.Text(400, "Error: missing parameter q.");
            int limit = query.TryGetValue("limit", out string l) && int.TryParse(l, out int n) ? Math.Max(1, Math.Min(n, 40)) : 10;
            List<string> words = Words(q).Distinct().ToList();

            var hits = new List<(OsmElement Place, int Primary, int Total)>();
            if (words.Count > 0)
            {
                foreach (OsmElement place in _places)
                {
                    Dictionary<string, string> address = Address(place);
                    var all = new HashSet<string>(Words(place.Tag("name")).Concat(address.Values.SelectMany(Words)));
                    if (!words.All(all.Contains)) continue;
                    var primary = new HashSet<string>(Words(place.Tag("name")).Concat(Words(Get(address, "road")))
                                                                               .Concat(Words(Get(address, "house_number"))));
                    hits.Add((place, words.Count(primary.Contains), all.Count));
                }
            }
            var result = new JArray(hits.OrderByDescending(h => h.Primary).ThenBy(h => h.Total).ThenBy(h => h.Place.Id)
                                        .Take(limit).Select(h => ToJson(h.Place)));
            return Reply.Json(result.ToString(Formatting.None));
        }

        public Reply Reverse(Dictionary<string, string> query)
        {
            // Only lat and lon are read; zoom and addressdetails are ignored. Nominatim uses zoom
            // to choose how detailed the returned place is.
            if (!TryGetDouble(query, "lat", out double lat) || !TryGetDouble(query, "lon", out double lon))
                return Reply.Text(400, "Error: lat and lon must be numbers.");
            OsmElement best = null;
            double bestDistance = ReverseMaxMeters;
            foreach (OsmElement place in _places)
            {
                double d = place.Points.Min(p => Geo.Distance(lat, lon, p.Lat, p.Lon));
                if (d <= bestDistance) { best = place; bestDistance = d; }
            }
            JObject json = best == null ? new JObject { ["error"] = "Unable to geocode" } : ToJson(best);
            return Reply.Json(json.ToString(Formatting.None));
        }

        private JObject ToJson(OsmElement place)
        {
            Dictionary<string, string> address = Address(place);
            string name = place.Tag("name");
            var parts = new List<string>();
            if (name != null && name != Get(address, "road")) parts.Add(name);
            foreach (string key in new[] { "house_number", "road", "suburb", "city", "state", "postcode", "country" })
                if (address.ContainsKey(key) && !(key == "state" && address[key] == Get(address, "city"))) parts.Add(address[key]);

            string cls = new[] { "highway", "amenity", "shop", "building" }.FirstOrDefault(k => place.Tag(k) != null) ?? "place";
            var points = place.Points.ToList();
            // The address object is always included, whereas Nominatim adds it only when
            // addressdetails=1 is requested.
            return new JObject
            {
                ["place_id"] = (place.Type == "node" ? 100000000L : 200000000L) + place.Id,
                ["licence"] = "Data from the StreetDataInsight MapServices stand-in (city.osm)",
                ["osm_type"] = place.Type,
                ["osm_id"] = place.Id,
                ["lat"] = Format(place.Lat),
                ["lon"] = Format(place.Lon),
                ["class"] = cls,
                ["type"] = place.Tag(cls) ?? "yes",
                ["name"] = name ?? "",
                ["display_name"] = string.Join(", ", parts),
                ["address"] = JObject.FromObject(address),
                ["boundingbox"] = new JArray(Format(points.Min(p => p.Lat)), Format(points.Max(p => p.Lat)),
                                             Format(points.Min(p => p.Lon)), Format(points.Max(p => p.Lon))),
            };
        }

        /// <summary>Nominatim-style address object of a place (keys present only when known).</summary>
        private Dictionary<string, string> Address(OsmElement place)
        {
            var address = new Dictionary<string, string>();
            string road = place.Tag("addr:street") ?? (place.Tag("highway") != null ? place.Tag("name") : null);
            if (road != null) address["road"] = road;
            if (place.Tag("addr:housenumber") != null) address["house_number"] = place.Tag("addr:housenumber");
            OsmElement area = place.Tag("addr:city") != null ? place
                : _withCity.OrderBy(e => Geo.Distance(place.Lat, place.Lon, e.Lat, e.Lon)).FirstOrDefault();
            foreach (string key in Inherited)
            {
                string value = place.Tag("addr:" + key) ?? area?.Tag("addr:" + key);
                if (value != null) address[key] = value;
            }
            return address;
        }

        /// <summary>Lower-case words without accents ("Juárez, 12" -> "juarez", "12").</summary>
        private static IEnumerable<string> Words(string text)
        {
            if (string.IsNullOrEmpty(text)) return Enumerable.Empty<string>();
            var plain = new StringBuilder();
            foreach (char c in text.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plain.Append(char.ToLowerInvariant(c));
            return Regex.Split(plain.ToString(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0);
        }

        private static string Get(Dictionary<string, string> d, string key) => d.TryGetValue(key, out string v) ? v : null;

        private static string Format(double value) => value.ToString("0.0000000", CultureInfo.InvariantCulture);

        private static bool TryGetDouble(Dictionary<string, string> query, string key, out double value)
        {
            value = 0;
            return query.TryGetValue(key, out string text) &&
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
