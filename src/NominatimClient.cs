using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight
{
    /// <summary>
    /// Rate-limited HTTP client for OpenStreetMap's Nominatim service:
    ///   - Rate-limited (1 request/second -- the limit Nominatim enforces on the public API).
    ///   - Retries transient failures (see <see cref="ExecuteWithRetry"/>).
    ///   - Cancellation-aware (honors runToken throughout).
    ///   - Status updates via callback.
    /// </summary>
    public static class NominatimClient
    {
        private static string BaseUrl => Environment.GetEnvironmentVariable("SDI_NOMINATIM_URL") ?? "https://nominatim.openstreetmap.org";

        /// <summary>Hard rate limit imposed by Nominatim's usage policy: max 1 HTTP request per second.</summary>
        private const int MinMillisecondsBetweenRequests = 1000;

        public static void EnsureInitialized()
        {
            lock (_initLock)
            {
                if (_initialized) return;
                // Nominatim's usage policy requires an identifying User-Agent with a contact address.
                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("StreetDataInsight/1.0 (sdi.support@contact.example)");
                _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                // The plugin's public listing URL is sent as Referer to further identify the application.
                _httpClient.DefaultRequestHeaders.Referrer = new Uri("https://www.food4rhino.com/en/app/street-data-insight");
                _httpClient.Timeout = TimeSpan.FromSeconds(60);
                _initialized = true;
            }
        }

        /// <summary>
        /// Blocks until at least <see cref="MinMillisecondsBetweenRequests"/> has elapsed since the previous
        /// request was issued, then reserves the next slot. Thread-safe via <see cref="_rateLimitLock"/>.
        /// </summary>
        private static void WaitForRateLimit(CancellationToken runToken, Action<string> onStatusUpdate)
        {
            TimeSpan waitTime;
            lock (_rateLimitLock)
            {
                var elapsed = DateTime.UtcNow - _lastRequestUtc;
                var required = TimeSpan.FromMilliseconds(MinMillisecondsBetweenRequests);
                waitTime = elapsed < required ? required - elapsed : TimeSpan.Zero;
                // Reserve the next slot immediately (including the wait we're about to perform).
                _lastRequestUtc = DateTime.UtcNow + waitTime;
            }

            if (waitTime > TimeSpan.Zero)
            {
                onStatusUpdate?.Invoke($"Rate limit: waiting {waitTime.TotalSeconds:F1}s...");
                // Honors cancellation: a user abort interrupts the wait instead of finishing it.
                System.Threading.Tasks.Task.Delay(waitTime, runToken).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Builds the full request URL for the given path (e.g. "/search") and query parameters,
        /// then performs the GET.
        /// </summary>
        private static JToken ExecuteRequest(
            string path,
            IEnumerable<KeyValuePair<string, string>> queryParams,
            int timeoutSeconds,
            CancellationToken runToken,
            Action<string> onStatusUpdate)
        {
            WaitForRateLimit(runToken, onStatusUpdate);

            var sb = new StringBuilder(BaseUrl).Append(path).Append('?');
            bool first = true;
            foreach (var kv in queryParams)
            {
                if (!first) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
                first = false;
            }
            string url = sb.ToString();

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(runToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                HttpResponseMessage resp;
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    resp = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) when (runToken.IsCancellationRequested)
                {
                    throw; // genuine user abort -- let it propagate untouched (not retried, not swallowed)
                }
                catch (OperationCanceledException)
                {
                    throw new NominatimQueryException(NominatimFailureKind.Timeout, $"Request timed out after {timeoutSeconds}s.");
                }
                catch (HttpRequestException ex)
                {
                    throw new NominatimQueryException(NominatimFailureKind.NetworkError, "Could not reach the Nominatim API. Check your connection and try again. (" + ex.Message + ")");
                }

                using (resp)
                {
                    int code = (int)resp.StatusCode;
                    if (code == 429)
                    {
                        throw new NominatimQueryException(NominatimFailureKind.RateLimited, "Nominatim is rate-limiting requests (429 Too Many Requests).");
                    }
                    if (code == 403)
                    {
                        throw new NominatimQueryException(NominatimFailureKind.Forbidden, "Nominatim returned 403 Forbidden. This usually means the IP has been temporarily blocked for exceeding usage limits -- retrying will not help; wait before trying again.");
                    }
                    if (code == 502 || code == 503 || code == 504)
                    {
                        throw new NominatimQueryException(NominatimFailureKind.ServerBusy, $"Nominatim server is busy right now (HTTP {code}). Try again in a moment.");
                    }
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new NominatimQueryException(NominatimFailureKind.Unknown, $"Nominatim returned an unexpected error (HTTP {code}).");
                    }

                    try
                    {
                        string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return JToken.Parse(text);
                    }
                    catch (Exception ex)
                    {
                        throw new NominatimQueryException(NominatimFailureKind.Unknown, "Nominatim responded, but the response could not be parsed. (" + ex.Message + ")");
                    }
                }
            }
        }

        /// <summary>Failure raised by <see cref="ExecuteRequest"/>, carrying its <see cref="NominatimFailureKind"/>.</summary>
        public class NominatimQueryException : Exception
        {
            public NominatimFailureKind Kind { get; }
            public NominatimQueryException(NominatimFailureKind kind, string message) : base(message) { Kind = kind; }
        }
        public enum NominatimFailureKind { RateLimited, ServerBusy, Forbidden, Timeout, NetworkError, Unknown }

        /// <summary>
        /// Maps a failure kind to a Grasshopper message level:
        ///   - <see cref="GH_RuntimeMessageLevel.Warning"/> for transient/expected-to-recover failures.
        ///   - <see cref="GH_RuntimeMessageLevel.Error"/> for unexpected or user-action-required failures.
        /// </summary>
        public static GH_RuntimeMessageLevel MapFailureLevel(NominatimFailureKind kind)
        {
            switch (kind)
            {
                case NominatimFailureKind.RateLimited:
                case NominatimFailureKind.ServerBusy:
                case NominatimFailureKind.Timeout:
                    return GH_RuntimeMessageLevel.Warning;
                default:
                    return GH_RuntimeMessageLevel.Error;
            }
        }

        /// <summary>Short human-readable description of a failure kind, for status-update chat messages.</summary>
        private static string DescribeKindShort(NominatimFailureKind kind)
        {
            switch (kind)
            {
                case NominatimFailureKind.RateLimited: return "Rate limited (429)";
                case NominatimFailureKind.ServerBusy: return "Server busy";
                case NominatimFailureKind.Timeout: return "Request timed out";
                default: return "Request failed";
            }
        }

        /// <summary>
        /// Executes <see cref="ExecuteRequest"/> with automatic retries on transient failures.
        /// Retryable: <see cref="NominatimFailureKind.RateLimited"/>, <see cref="NominatimFailureKind.ServerBusy"/>,
        /// <see cref="NominatimFailureKind.Timeout"/>.
        /// NOT retryable: <see cref="NominatimFailureKind.Forbidden"/>, <see cref="NominatimFailureKind.NetworkError"/>, <see cref="NominatimFailureKind.Unknown"/>.
        /// Delay between retries: 5s, then 15s, then 30s. Sends status updates and honors runToken cancellation
        /// during the wait. Final failure is rethrown to the caller, who maps it to a GH level.
        /// </summary>
        private static JToken ExecuteWithRetry(
            string path,
            IEnumerable<KeyValuePair<string, string>> queryParams,
            int timeoutSeconds,
            CancellationToken runToken,
            Action<string> onStatusUpdate)
        {
            int[] delaysSeconds = { 5, 15, 30 };
            int maxAttempts = delaysSeconds.Length + 1; // initial attempt + one per delay interval

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    return ExecuteRequest(path, queryParams, timeoutSeconds, runToken, onStatusUpdate);
                }
                catch (NominatimQueryException ex) when (IsRetryable(ex.Kind) && attempt < maxAttempts)
                {
                    int delay = delaysSeconds[attempt - 1];
                    onStatusUpdate?.Invoke($"{DescribeKindShort(ex.Kind)} -- retrying in {delay}s " +
                        $"(attempt {attempt}/{maxAttempts - 1})...");
                    // Honors cancellation: a user abort interrupts the wait and rethrows OCE.
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(delay), runToken)
                        .GetAwaiter().GetResult();
                }
                catch (NominatimQueryException ex) when (IsRetryable(ex.Kind))
                {
                    throw new NominatimQueryException(
                        ex.Kind,
                        $"{ex.Message} (gave up after {maxAttempts} attempts)");
                }
            }

            throw new NominatimQueryException(NominatimFailureKind.Unknown, "Retry loop exited unexpectedly.");
        }

        private static bool IsRetryable(NominatimFailureKind kind)
        {
            switch (kind)
            {
                case NominatimFailureKind.RateLimited:
                case NominatimFailureKind.ServerBusy:
                case NominatimFailureKind.Timeout:
                    return true;
                default:
                    return false;
            }
        }

        // =================== PUBLIC ENDPOINTS ===================

        /// <summary>
        /// Forward geocode: GET /search. Returns the raw parsed JArray response (empty if no match).
        /// </summary>
        public static JArray Search(string sanitizedAddress, int limit, CancellationToken runToken, Action<string> onStatusUpdate)
        {
            var queryParams = new[]
            {
                new KeyValuePair<string, string>("q", sanitizedAddress),
                new KeyValuePair<string, string>("format", "json"),
                new KeyValuePair<string, string>("limit", limit.ToString()),
                new KeyValuePair<string, string>("addressdetails", "1"),
            };
            return ExecuteWithRetry("/search", queryParams, 20, runToken, onStatusUpdate) as JArray ?? new JArray();
        }

        /// <summary>
        /// Reverse geocode: GET /reverse. Returns the raw parsed JObject response (empty if no result).
        /// </summary>
        public static JObject Reverse(double lat, double lon, int zoom, CancellationToken runToken, Action<string> onStatusUpdate)
        {
            var queryParams = new[]
            {
                new KeyValuePair<string, string>("format", "json"),
                new KeyValuePair<string, string>("lat", lat.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("lon", lon.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("zoom", zoom.ToString()),
                new KeyValuePair<string, string>("addressdetails", "1"),
            };
            return ExecuteWithRetry("/reverse", queryParams, 20, runToken, onStatusUpdate) as JObject ?? new JObject();
        }

        // =================== INFRASTRUCTURE ===================

        private static readonly object _initLock = new object();
        private static bool _initialized = false;

        // Static long-lived HttpClient with SocketsHttpHandler: reuses TCP+TLS connections across requests.
        private static readonly SocketsHttpHandler _httpHandler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromSeconds(60),
        };
        private static readonly HttpClient _httpClient = new HttpClient(_httpHandler);

        // Rate-limiting state (see WaitForRateLimit).
        private static readonly object _rateLimitLock = new object();
        private static DateTime _lastRequestUtc = DateTime.MinValue;
    }
}
