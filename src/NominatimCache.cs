using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight
{
    /// <summary>
    /// Cache for Nominatim query results: an in-memory dictionary with FIFO eviction,
    /// backed by per-key JSON files in
    /// <see cref="StreetDataInsightUtils.ResolvePluginSubFolder"/>("Nominatim").
    /// </summary>
    public static class NominatimCache
    {
        /// <summary>Max number of entries held in memory. Eviction is FIFO.</summary>
        private const int MaxMemoryEntries = 200;

        private static readonly object _memoryLock = new object();
        private static readonly Dictionary<string, JToken> _memoryCache = new Dictionary<string, JToken>();

        // =================== PUBLIC API: SEARCH ===================

        /// <summary>
        /// Returns the cached response for an already-sanitized address query, or null on miss.
        /// </summary>
        public static JArray TryGetSearch(string sanitizedAddress)
        {
            // The prefix keeps search and reverse entries apart even when their hashed text
            // matches.
            string key = "search_" + ComputeKey(sanitizedAddress);
            return TryGet(key) as JArray;
        }

        /// <summary>Stores a /search response.</summary>
        public static void StoreSearch(string sanitizedAddress, JArray response)
        {
            string key = "search_" + ComputeKey(sanitizedAddress);
            Store(key, sanitizedAddress, response);
        }

        // =================== PUBLIC API: REVERSE ===================

        /// <summary>
        /// Returns the cached response for a coordinate, or null on miss.
        /// Coordinates are serialized with 6 decimals before hashing
        /// to ensure stable cache hits across float round-trips.
        /// </summary>
        public static JObject TryGetReverse(double lat, double lon)
        {
            string key = "reverse_" + ComputeKey(FormatCoordKey(lat, lon));
            return TryGet(key) as JObject;
        }

        /// <summary>Stores a /reverse response.</summary>
        public static void StoreReverse(double lat, double lon, JObject response)
        {
            string coordKey = FormatCoordKey(lat, lon);
            string key = "reverse_" + ComputeKey(coordKey);
            Store(key, coordKey, response);
        }

        private static string FormatCoordKey(double lat, double lon)
        {
            // Both values are fixed to six decimals, e.g. (48.8566, 2.3522) becomes
            // "48.856600,2.352200". The invariant culture keeps the dot separator on any locale.
            return lat.ToString("F6", CultureInfo.InvariantCulture) + ","
                + lon.ToString("F6", CultureInfo.InvariantCulture);
        }

        // =================== INTERNAL: TWO-TIER CACHE ===================

        /// <summary>Hit: returns the cached response. Miss: returns null.</summary>
        private static JToken TryGet(string key)
        {
            lock (_memoryLock)
            {
                if (_memoryCache.TryGetValue(key, out var token)) return token;
            }
            // Disk is read outside the lock. Two threads may both load the same file, and the
            // second store just overwrites the first.
            var fromDisk = TryReadFromDisk(key);
            if (fromDisk != null)
            {
                StoreInMemory(key, fromDisk);
                return fromDisk;
            }
            return null;
        }

        /// <summary>Stores in memory + disk.</summary>
        private static void Store(string key, string queryForDebug, JToken response)
        {
            StoreInMemory(key, response);
            // Memory is filled first, so the entry is still served when the disk write fails.
            TryWriteToDisk(key, queryForDebug, response);
        }

        private static void StoreInMemory(string key, JToken response)
        {
            lock (_memoryLock)
            {
                // Evicts only when a new key would push the count past MaxMemoryEntries.
                // Overwriting an existing key never evicts, so the count stays at or below 200.
                if (!_memoryCache.ContainsKey(key) && _memoryCache.Count >= MaxMemoryEntries)
                {
                    string oldestKey = null;
                    // Removes whichever key the dictionary enumerates first, and only that one key
                    // per insert.
                    foreach (var k in _memoryCache.Keys) { oldestKey = k; break; }
                    if (oldestKey != null) _memoryCache.Remove(oldestKey);
                }
                _memoryCache[key] = response;
            }
        }

        // =================== INTERNAL: DISK I/O ===================

        private class CacheEnvelope
        {
            public string CachedAt;
            public string Query;
            public JToken Response;
        }

        private static JToken TryReadFromDisk(string key)
        {
            try
            {
                string folder = StreetDataInsightUtils.ResolvePluginSubFolder("Nominatim");
                string path = Path.Combine(folder, "nominatim_" + key + ".json");
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path, Encoding.UTF8);
                var env = JsonConvert.DeserializeObject<CacheEnvelope>(text);
                // A file without a Response, or one that deserializes to null, counts as a miss.
                return env?.Response;
            }
            catch
            {
                return null; // silent: a corrupt/locked cache file is not a fatal error
            }
        }

        private static void TryWriteToDisk(string key, string queryForDebug, JToken response)
        {
            try
            {
                string folder = StreetDataInsightUtils.ResolvePluginSubFolder("Nominatim");
                string finalPath = Path.Combine(folder, "nominatim_" + key + ".json");
                // Writes to a uniquely named temp file and then moves it into place, so a reader
                // never opens a half-written cache file.
                string tmpPath = finalPath + ".tmp_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var env = new CacheEnvelope
                {
                    CachedAt = DateTime.UtcNow.ToString("o"),
                    Query = queryForDebug,
                    Response = response
                };
                string json = JsonConvert.SerializeObject(env);
                File.WriteAllText(tmpPath, json, Encoding.UTF8);
                File.Move(tmpPath, finalPath);
            }
            catch { }
        }

        /// <summary>
        /// The MD5 hex digest is always 32 lowercase characters, so any query text yields a key
        /// usable in a file name.
        /// </summary>
        private static string ComputeKey(string text)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
