// Stand-in for the Overpass / Nominatim / Streetside metadata servers, written for this project's callers:
// the Overpass part. It parses the Overpass QL shapes the plug-in builds, for real:
//   [out:json][timeout:T];(  way["highway"](S,W,N,E););out geom;
//   [out:json][timeout:T];(  way["highway"~"^(motorway|...|pedestrian)$"](S,W,N,E););out geom;
// i.e. node/way statements with ["key"], ["key"="v"], ["key"!="v"], ["key"~"regex"(,i)] filters and a
// (S,W,N,E) bbox or (around:R,lat,lon) circle, unioned, then "out [geom];". The answer is Overpass JSON
//   {"version":0.6,"generator":..,"elements":[{"type":"way","id":..,"bounds":{..},"nodes":[..],
//    "geometry":[{"lat":..,"lon":..},..],"tags":{..}}]}
// with every element whose geometry touches the area, geometry unclipped. Anything else is a 400 with a text error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight.Stubs.MapServices
{
    internal sealed class OverpassHandler
    {
        private const string Quoted = @"""(?:[^""\\]|\\.)*""";
        private static readonly Regex Settings = new Regex(@"^\s*((?:\[[^\]]*\]\s*)+);");
        private static readonly Regex Statement = new Regex(
            @"\b(node|way)((?:\[(?:" + Quoted + @"|[^\]""])*\])*)\(([^()]*)\)\s*;");
        private static readonly Regex Filter = new Regex(
            @"\[\s*(" + Quoted + @")\s*(?:(=|!=|~)\s*(" + Quoted + @")\s*(,\s*i\s*)?)?\]");
        private static readonly Regex Out = new Regex(@"\bout\b([^;]*);");

        private readonly OsmData _osm;

        public OverpassHandler(OsmData osm)
        {
            _osm = osm;
        }

        /// <summary>The QL text: raw body, or the "data" field of a form body or of the URL query.</summary>
        public static string ExtractQuery(string body, string contentType, Dictionary<string, string> urlQuery)
        {
            bool form = (contentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
                        || body.StartsWith("data=", StringComparison.Ordinal);
            if (form && MapServer.ParseForm(body).TryGetValue("data", out string fromForm)) return fromForm;
            if (body.Trim().Length == 0 && urlQuery.TryGetValue("data", out string fromUrl)) return fromUrl;
            return body;
        }

        public Reply Handle(string ql)
        {
            string rest = ql ?? "";
            Match settings = Settings.Match(rest);
            if (settings.Success)
            {
                // Only JSON output is answered here; the real Overpass service also answers
                // [out:xml] and [out:csv] queries, which this stub rejects with a 400.
                if (!settings.Groups[1].Value.Contains("[out:json]"))
                    return Reply.Text(400, "Error: this stand-in answers only [out:json] queries.");
                rest = rest.Substring(settings.Length);
            }

            MatchCollection statements = Statement.Matches(rest);
            Match output = Out.Match(rest);
            string leftover = Out.Replace(Statement.Replace(rest, ""), "");
            if (statements.Count == 0 || leftover.Trim('(', ')', ';', ' ', '\t', '\r', '\n').Length > 0)
                return Reply.Text(400, "Error: could not parse the query near: " +
                    (statements.Count == 0 ? rest.Trim() : leftover.Trim()));

            var found = new SortedDictionary<(int, long), OsmElement>();
            foreach (Match statement in statements)
            {
                string error = Select(statement, found);
                if (error != null) return Reply.Text(400, "Error: " + error + " in: " + statement.Value);
            }

            // Only the word geom in the out statement changes the reply; the real service also
            // honours modes such as ids, skel and tags, which leave out tags or node lists, while
            // this stub always writes both.
            bool geom = output.Success && output.Groups[1].Value.Contains("geom");
            var elements = new JArray();
            if (output.Success)
                foreach (OsmElement e in found.Values) elements.Add(ToJson(e, geom));
            var root = new JObject
            {
                ["version"] = 0.6,
                ["generator"] = "StreetDataInsight MapServices stand-in",
                ["elements"] = elements,
            };
            // The reply is always JSON, also for a query with no [out:...] setting, where the real
            // Overpass service answers in XML.
            return Reply.Json(root.ToString(Formatting.None));
        }

        /// <summary>Adds the elements matched by one statement; returns an error text or null.</summary>
        private string Select(Match statement, SortedDictionary<(int, long), OsmElement> found)
        {
            string filterText = statement.Groups[2].Value;
            var filters = new List<Func<OsmElement, bool>>();
            foreach (Match f in Filter.Matches(filterText))
            {
                string key = Unquote(f.Groups[1].Value), op = f.Groups[2].Value, value = Unquote(f.Groups[3].Value);
                if (op == "") filters.Add(e => e.Tag(key) != null);
                else if (op == "=") filters.Add(e => e.Tag(key) == value);
                else if (op == "!=") filters.Add(e => e.Tag(key) != value);
                else
                {
                    Regex regex;
                    try { regex = new Regex(value, f.Groups[4].Success ? RegexOptions.IgnoreCase : RegexOptions.None); }
                    catch (ArgumentException ex) { return "bad regular expression (" + ex.Message + ")"; }
                    filters.Add(e => e.Tag(key) != null && regex.IsMatch(e.Tag(key)));
                }
            }
            if (Filter.Replace(filterText, "").Trim().Length > 0) return "unsupported tag filter";

            Func<OsmElement, bool> inArea = ParseArea(statement.Groups[3].Value, out string areaError);
            if (inArea == null) return areaError;

            bool isWay = statement.Groups[1].Value == "way";
            foreach (OsmElement e in isWay ? _osm.Ways : _osm.Nodes)
                if (filters.All(f => f(e)) && inArea(e))
                    found[(isWay ? 1 : 0, e.Id)] = e;
            return null;
        }

        /// <summary>"S,W,N,E" or "around:R,lat,lon" to a test on an element's geometry.</summary>
        private static Func<OsmElement, bool> ParseArea(string text, out string error)
        {
            error = null;
            bool around = text.Trim().StartsWith("around:", StringComparison.Ordinal);
            string[] parts = (around ? text.Trim().Substring(7) : text).Split(',');
            var v = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                {
                    error = "could not read number '" + parts[i].Trim() + "'";
                    return null;
                }
            }

            if (around && v.Length == 3 && v[0] >= 0)
            {
                double r = v[0], lat = v[1], lon = v[2];
                return e => Segments(e).Any(s => Geo.DistanceToSegment(lat, lon, s.A, s.B) <= r);
            }
            if (!around && v.Length == 4 && v[0] <= v[2] && v[1] <= v[3])
                return e => Segments(e).Any(s => Geo.SegmentTouchesBox(s.A, s.B, v[0], v[1], v[2], v[3]));
            error = around ? "expected (around:radius,lat,lon)" : "expected a bounding box (south,west,north,east) with south<=north, west<=east";
            return null;
        }

        /// <summary>A way's segments; a node (or a one-vertex way) is a segment of zero length.</summary>
        private static IEnumerable<((double Lat, double Lon) A, (double Lat, double Lon) B)> Segments(OsmElement e)
        {
            var points = e.Points.ToList();
            if (points.Count == 1) yield return (points[0], points[0]);
            for (int i = 0; i + 1 < points.Count; i++) yield return (points[i], points[i + 1]);
        }

        private static JObject ToJson(OsmElement e, bool geom)
        {
            var json = new JObject { ["type"] = e.Type, ["id"] = e.Id };
            if (e.Type == "node")
            {
                json["lat"] = e.Lat;
                json["lon"] = e.Lon;
            }
            else
            {
                if (geom)
                    json["bounds"] = new JObject
                    {
                        ["minlat"] = e.Geometry.Min(p => p.Lat), ["minlon"] = e.Geometry.Min(p => p.Lon),
                        ["maxlat"] = e.Geometry.Max(p => p.Lat), ["maxlon"] = e.Geometry.Max(p => p.Lon),
                    };
                json["nodes"] = new JArray(e.NodeIds);
                if (geom)
                    json["geometry"] = new JArray(e.Geometry.Select(p => new JObject { ["lat"] = p.Lat, ["lon"] = p.Lon }));
            }
            if (e.Tags.Count > 0) json["tags"] = JObject.FromObject(e.Tags);
            return json;
        }

        private static string Unquote(string quoted) =>
            quoted.Length < 2 ? quoted : Regex.Replace(quoted.Substring(1, quoted.Length - 2), @"\\([""\\])", "$1");
    }
}
