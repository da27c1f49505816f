// Stand-in for the Overpass / Nominatim / Streetside metadata servers, written for this project's callers:
// the OSM XML data (nodes, ways, tags) the Overpass and Nominatim handlers answer from, and small geometry helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace StreetDataInsight.Stubs.MapServices
{
    internal sealed class OsmElement
    {
        public string Type;                                   // "node" or "way"
        public long Id;
        public double Lat, Lon;                               // node position; for a way, the mean of its vertices
        public List<long> NodeIds = new List<long>();         // ways only
        public List<(double Lat, double Lon)> Geometry = new List<(double Lat, double Lon)>(); // ways only
        public Dictionary<string, string> Tags = new Dictionary<string, string>();

        public string Tag(string key) => Tags.TryGetValue(key, out string value) ? value : null;

        /// <summary>Vertices of a way, or the node's own position.</summary>
        public IEnumerable<(double Lat, double Lon)> Points => Type == "way" ? Geometry : new[] { (Lat, Lon) };
    }

    internal sealed class OsmData
    {
        public List<OsmElement> Nodes = new List<OsmElement>();
        public List<OsmElement> Ways = new List<OsmElement>();
        public IEnumerable<OsmElement> All => Nodes.Concat(Ways);

        public static OsmData Load(string path)
        {
            var data = new OsmData();
            XElement root = XDocument.Load(path).Root;
            var byId = new Dictionary<long, OsmElement>();
            foreach (XElement n in root.Elements("node"))
            {
                var node = new OsmElement
                {
                    Type = "node",
                    Id = (long)n.Attribute("id"),
                    Lat = double.Parse((string)n.Attribute("lat"), CultureInfo.InvariantCulture),
                    Lon = double.Parse((string)n.Attribute("lon"), CultureInfo.InvariantCulture),
                    Tags = ReadTags(n),
                };
                data.Nodes.Add(node);
                byId[node.Id] = node;
            }
            foreach (XElement w in root.Elements("way"))
            {
                var way = new OsmElement { Type = "way", Id = (long)w.Attribute("id"), Tags = ReadTags(w) };
                foreach (XElement nd in w.Elements("nd"))
                {
                    long id = (long)nd.Attribute("ref");
                    if (!byId.TryGetValue(id, out OsmElement node))
                        throw new FormatException("Way " + way.Id + " refers to missing node " + id + " in " + path);
                    way.NodeIds.Add(id);
                    way.Geometry.Add((node.Lat, node.Lon));
                }
                // A way's position is the plain mean of its distinct vertices, so a closed way's
                // repeated first node counts once; Overpass's centre output instead takes the
                // middle of the way's bounding box, so the two differ for uneven shapes.
                way.Lat = way.Geometry.Distinct().Average(p => p.Lat);
                way.Lon = way.Geometry.Distinct().Average(p => p.Lon);
                data.Ways.Add(way);
            }
            return data;
        }

        private static Dictionary<string, string> ReadTags(XElement element) =>
            element.Elements("tag").ToDictionary(t => (string)t.Attribute("k"), t => (string)t.Attribute("v"));
    }

    internal static class Geo
    {
        private const double MetersPerDegree = 111320.0;

        /// <summary>Great-circle distance in meters.</summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = ToRad(lat2 - lat1), dLon = ToRad(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * 6371008.8 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        /// <summary>Distance in meters from a point to a segment (local flat projection around the point).</summary>
        public static double DistanceToSegment(double lat, double lon, (double Lat, double Lon) a, (double Lat, double Lon) b)
        {
            double k = Math.Cos(ToRad(lat));
            double ax = (a.Lon - lon) * k * MetersPerDegree, ay = (a.Lat - lat) * MetersPerDegree;
            double bx = (b.Lon - lon) * k * MetersPerDegree, by = (b.Lat - lat) * MetersPerDegree;
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, -(ax * dx + ay * dy) / len2));
            double px = ax + t * dx, py = ay + t * dy;
            return Math.Sqrt(px * px + py * py);
        }

        /// <summary>True when segment a-b has a point inside the box (Liang-Barsky clipping).</summary>
        public static bool SegmentTouchesBox((double Lat, double Lon) a, (double Lat, double Lon) b,
            double south, double west, double north, double east)
        {
            double t0 = 0, t1 = 1, dx = b.Lon - a.Lon, dy = b.Lat - a.Lat;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.Lon - west, east - a.Lon, a.Lat - south, north - a.Lat };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0) { if (q[i] < 0) return false; continue; }
                double r = q[i] / p[i];
                if (p[i] < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
                if (t0 > t1) return false;
            }
            return true;
        }

        private static double ToRad(double degrees) => degrees * Math.PI / 180.0;
    }
}
