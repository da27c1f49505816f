using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight
{
    /// <summary>
    /// One Streetside bubble (a 360° panorama) as the Route Tracker and the page of StreetsideHtmlBuilder use it.
    /// </summary>
    public class StreetsideBubble
    {
        public string Key { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Heading { get; set; }
        public double Pitch { get; set; }
        public double Roll { get; set; }

        /// <summary>Tile URL template of the cube faces; the page fills {faceId} and {tileId}.</summary>
        public string ImageUrl { get; set; }

        /// <summary>Capture date as the service gives it.</summary>
        public string CapturedAt { get; set; }
    }

    /// <summary>
    /// Reads Streetside bubble metadata from Bing's bubble service (GetBubbles.ashx, the one the iD/RapiD Streetside
    /// viewers read). The base address is the SDI_STREETSIDE_URL environment variable, the public service by default.
    /// No key is sent.
    /// </summary>
    public static class StreetsideApiClient
    {
        private const string DefaultBaseUrl = "https://dev.virtualearth.net";
        private const string BubblesPath = "/mapcontrol/HumanScaleServices/GetBubbles.ashx";
        private const string TileUrlPrefix = "https://t.ssl.ak.tiles.virtualearth.net/tiles/hs";
        private const string TileUrlSuffix = "{faceId}{tileId}.jpg?n=z";
        private const double NearestSearchRadiusMeters = 100.0;
        private const int NearestSearchCount = 50;
        private const double EarthRadiusMeters = 6371000.0;

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private static string BaseUrl =>
            (Environment.GetEnvironmentVariable("SDI_STREETSIDE_URL") ?? DefaultBaseUrl).TrimEnd('/');

        /// <summary>The bubble nearest to the point within 100 m, or null if there is none.</summary>
        public static async Task<StreetsideBubble> GetNearestBubbleAsync(double lat, double lon)
        {
            var bubbles = await GetBubblesInAreaAsync(lat, lon, NearestSearchRadiusMeters, NearestSearchCount).ConfigureAwait(false);
            return bubbles.FirstOrDefault();
        }

        /// <summary>Bubbles within radiusMeters of the point, nearest first, at most maxCount.</summary>
        public static async Task<List<StreetsideBubble>> GetBubblesInAreaAsync(double lat, double lon, double radiusMeters, int maxCount)
        {
            double dLat = radiusMeters / EarthRadiusMeters * 180.0 / Math.PI;
            double dLon = dLat / Math.Cos(lat * Math.PI / 180.0);
            string url = string.Format(CultureInfo.InvariantCulture, "{0}{1}?n={2}&s={3}&e={4}&w={5}&c={6}",
                BaseUrl, BubblesPath, lat + dLat, lat - dLat, lon + dLon, lon - dLon, maxCount);

            string json = await _httpClient.GetStringAsync(url).ConfigureAwait(false);
            var items = JsonConvert.DeserializeObject<JArray>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

            var bubbles = new List<StreetsideBubble>();
            foreach (JObject item in items.OfType<JObject>())
            {
                if (item["id"] == null)
                    continue; // the first element holds the request's statistics, not a bubble

                long id = (long)item["id"];
                bubbles.Add(new StreetsideBubble
                {
                    Key = id.ToString(CultureInfo.InvariantCulture),
                    Lat = (double)item["la"],
                    Lon = (double)item["lo"],
                    Heading = (double?)item["he"] ?? 0.0,
                    Pitch = (double?)item["pi"] ?? 0.0,
                    Roll = (double?)item["ro"] ?? 0.0,
                    ImageUrl = TileUrlPrefix + ToQuadKey(id) + TileUrlSuffix,
                    CapturedAt = (string)item["cd"]
                });
            }

            return bubbles
                .Select(b => new { Bubble = b, Distance = DistanceMeters(lat, lon, b.Lat, b.Lon) })
                .Where(x => x.Distance <= radiusMeters)
                .OrderBy(x => x.Distance)
                .Take(maxCount)
                .Select(x => x.Bubble)
                .ToList();
        }

        /// <summary>A bubble id as the 16-digit base-4 quadkey its image tiles are named by.</summary>
        private static string ToQuadKey(long id)
        {
            var digits = new char[16];
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                digits[i] = (char)('0' + id % 4);
                id /= 4;
            }
            return new string(digits);
        }

        private static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
        {
            double p1 = lat1 * Math.PI / 180.0, p2 = lat2 * Math.PI / 180.0;
            double dp = p2 - p1, dl = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dp / 2) * Math.Sin(dp / 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
            return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }
    }
}
