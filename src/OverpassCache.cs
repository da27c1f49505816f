/*
 * Caches parsed Overpass responses under a hash of the exact query text. Lookups check an
 * in-process dictionary first and a per-query JSON file second. TryGet copies disk hits into
 * memory so later lookups skip the file read, while Store writes both tiers at once. The
 * dictionary is shared across threads behind one lock, and disk access happens outside that lock.
 * Any disk failure becomes a cache miss or a skipped write rather than an exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace StreetDataInsight
{
    /// Two-tier cache for Overpass query responses. Each (query string → MD5 key → JObject body) gets:
    ///   1. an in-memory dict for the current Rhino session (cap 200, one entry dropped when full)
    ///   2. a JSON file in the plugin's "Overpass" subfolder that persists across sessions
    public static class OverpassCache
    {
        private const int MaxMemoryEntries = 200;

        private static readonly object _memoryLock = new object();
        private static readonly Dictionary<string, JObject> _memoryCache = new Dictionary<string, JObject>();

        /// <summary>
        /// Shape of each disk file; Json.NET serializes these public fields, and the read path uses
        /// only Response.
        /// </summary>
        private class CacheEnvelope
        {
            public string CachedAt;
            public string Query;
            public JObject Response;
        }

        /// Returns the cached JObject for this exact query string, or null if nothing has been cached.
        public static JObject TryGet(string query)
        {
            string key = ComputeKey(query);

            lock (_memoryLock)
            {
                // A memory hit returns the stored JObject instance itself, so a caller that
                // mutates it changes what later lookups see.
                if (_memoryCache.TryGetValue(key, out JObject memoryHit))
                    return memoryHit;
            }

            JObject diskHit = TryReadFromDisk(key);
            if (diskHit != null)
            {
                StoreInMemory(key, diskHit);
                return diskHit;
            }
            return null;
        }

        /// Stores a freshly fetched response into both the in-memory cache and the disk file.
        public static void Store(string query, JObject response)
        {
            string key = ComputeKey(query);
            StoreInMemory(key, response);
            TryWriteToDisk(key, query, response);
        }

        private static void StoreInMemory(string key, JObject response)
        {
            lock (_memoryLock)
            {
                // Eviction runs only when a new key is added to a full dictionary; overwriting an
                // existing key never shrinks it. The removed key is whichever key the dictionary
                // enumerates first.
                if (!_memoryCache.ContainsKey(key) && _memoryCache.Count >= MaxMemoryEntries)
                {
                    string evictKey = null;
                    foreach (var entry in _memoryCache.Keys) { evictKey = entry; break; }
                    if (evictKey != null) _memoryCache.Remove(evictKey);
                }
                _memoryCache[key] = response;
            }
        }

        private static JObject TryReadFromDisk(string key)
        {
            try
            {
                string cacheDir = StreetDataInsightUtils.ResolvePluginSubFolder("Overpass");
                string filePath = Path.Combine(cacheDir, "overpass_" + key + ".json");
                if (!File.Exists(filePath)) return null;
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                CacheEnvelope envelope = JsonConvert.DeserializeObject<CacheEnvelope>(json);
                // A file that parses but lacks Response yields null, and a missing, unreadable or
                // malformed file also ends in null through the catch.
                return envelope?.Response;
            }
            catch { return null; }
        }

        private static void TryWriteToDisk(string key, string query, JObject response)
        {
            try
            {
                string cacheDir = StreetDataInsightUtils.ResolvePluginSubFolder("Overpass");
                string filePath = Path.Combine(cacheDir, "overpass_" + key + ".json");
                // The contents go to a uniquely suffixed temp file that is then moved, so the
                // final name appears only with complete contents.
                string tempPath = filePath + ".tmp_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var envelope = new CacheEnvelope
                {
                    CachedAt = DateTime.UtcNow.ToString("o"),
                    Query = query,
                    Response = response
                };
                string json = JsonConvert.SerializeObject(envelope);
                File.WriteAllText(tempPath, json, Encoding.UTF8);
                File.Move(tempPath, filePath);
            }
            catch { /* disk-cache write failures are non-fatal */ }
        }

        /// <summary>
        /// Produces 32 lowercase hex characters from the MD5 of the UTF-8 query, so queries that
        /// differ by even one space or newline map to different entries.
        /// </summary>
        private static string ComputeKey(string query)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(query));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
