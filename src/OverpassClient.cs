/*
 * Sends Overpass queries over one shared HttpClient and turns each failure into an
 * OverpassQueryException tagged with a failure kind. EnsureInitialized must set the headers and
 * the client timeout before the first request. Query then performs a single POST under its own
 * deadline, and QueryWithRetry repeats Query with fixed waits for the kinds IsRetryable accepts.
 * MapFailureLevel and CalculateTimeoutSeconds let callers choose a Grasshopper message severity
 * and a server timeout that match the search radius.
 */
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StreetDataInsight
{
    /// Wraps every Overpass HTTP call in the plugin with retry/backoff for transient failures
    /// (429/503/502/504/timeouts) and a shared HttpClient with connection pooling.
    public static class OverpassClient
    {
        /// <summary>
        /// IsRetryable treats the first four members as transient and they are reported as
        /// warnings; NetworkError and Unknown stop at once and are reported as errors.
        /// </summary>
        public enum OverpassFailureKind
        {
            RateLimited,
            ServerBusy,
            GatewayError,
            Timeout,
            NetworkError,
            Unknown,
        }

        public class OverpassQueryException : Exception
        {
            public OverpassFailureKind Kind { get; }
            public OverpassQueryException(OverpassFailureKind kind, string message) : base(message)
            {
                Kind = kind;
            }
        }

        private static readonly object _initLock = new object();
        private static bool _initialized = false;

        /// <summary>
        /// Pooled connections are recycled after 60 seconds, so the long-lived shared client picks
        /// up DNS changes for the endpoint.
        /// </summary>
        private static readonly SocketsHttpHandler _httpHandler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromSeconds(60),
        };
        private static readonly HttpClient _httpClient = new HttpClient(_httpHandler);

        /// <summary>
        /// The variable is read on every access, so setting it takes effect on the next request
        /// without reloading the plugin.
        /// </summary>
        private static string OverpassEndpoint => Environment.GetEnvironmentVariable("SDI_OVERPASS_URL") ?? "https://overpass-api.de/api/interpreter";

        /// One-time idempotent setup of the shared HttpClient's UA, headers, and timeout. Safe to call
        /// from every entry point that needs an HttpClient configured.
        public static void EnsureInitialized()
        {
            // The flag under the lock matters because ParseAdd appends, so a second run would
            // duplicate headers. HttpClient also rejects Timeout changes once it has sent a
            // request, and Query does not call this method itself.
            lock (_initLock)
            {
                if (_initialized) return;
                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("GrasshopperOSM/1.0 (educational use)");
                _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                _httpClient.DefaultRequestHeaders.Referrer = new Uri("https://www.food4rhino.com/en/app/street-data-insight");
                // This 150-second ceiling applies to the whole client and can cut off a request
                // before Query's own deadline once queryTimeoutSeconds exceeds 140; Query then
                // reports that as Timeout too.
                _httpClient.Timeout = TimeSpan.FromSeconds(150);
                _initialized = true;
            }
        }

        /// Server-side query timeout that grows with the search distance, clamped to 25..90 seconds.
        public static int CalculateTimeoutSeconds(double distanceMeters)
        {
            // The timeout grows with the square of the distance: 300 m gives 25 + 90000/5000 = 43
            // s, while 600 m gives 97 s and is clamped to 90.
            double seconds = 25.0 + distanceMeters * distanceMeters / 5000.0;
            return (int)Math.Round(Math.Min(90.0, Math.Max(25.0, seconds)));
        }

        /// Queries Overpass and returns the parsed JSON response on HTTP 200.
        public static JObject Query(string query, int queryTimeoutSeconds, CancellationToken runToken)
        {
            using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(runToken))
            {
                // The local deadline sits ten seconds past the server-side limit, so 43 s becomes
                // 53 s.
                linkedCts.CancelAfter(TimeSpan.FromSeconds(queryTimeoutSeconds + 10));

                HttpResponseMessage response;
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, OverpassEndpoint)
                    {
                        Content = new StringContent(query, Encoding.UTF8, "text/plain")
                    };
                    // ResponseHeadersRead returns once the headers arrive, so the body is read
                    // later in the parse step, where any read failure also becomes Unknown.
                    response = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)
                                          .GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) when (runToken.IsCancellationRequested)
                {
                    // Cancellation requested by the caller propagates unchanged, so it is not
                    // mistaken for a timeout and is never retried.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // Any other cancellation comes from the linked deadline or from the
                    // client-wide timeout, so it is reported as Timeout.
                    throw new OverpassQueryException(OverpassFailureKind.Timeout,
                        $"Request timed out after {queryTimeoutSeconds}s. Try a smaller radius.");
                }
                catch (HttpRequestException ex)
                {
                    throw new OverpassQueryException(OverpassFailureKind.NetworkError,
                        "Could not reach the Overpass API. Check your connection and try again. (" + ex.Message + ")");
                }

                using (response)
                {
                    int statusCode = (int)response.StatusCode;

                    // These statuses are tested before IsSuccessStatusCode so that 429, 503, 502
                    // and 504 get retryable kinds instead of falling into Unknown.
                    if (statusCode == 429)
                        throw new OverpassQueryException(OverpassFailureKind.RateLimited,
                            "Overpass is rate-limiting requests (429 Too Many Requests). Wait a few seconds and try again.");
                    if (statusCode == 503)
                        throw new OverpassQueryException(OverpassFailureKind.ServerBusy,
                            "The Overpass server is busy right now (503 Service Unavailable). Try again in a moment.");
                    if (statusCode == 502 || statusCode == 504)
                        throw new OverpassQueryException(OverpassFailureKind.GatewayError,
                            $"Overpass gateway error ({statusCode}) -- the server took too long to respond. Try a smaller radius or try again later.");
                    if (!response.IsSuccessStatusCode)
                        throw new OverpassQueryException(OverpassFailureKind.Unknown,
                            $"Overpass returned an unexpected error (HTTP {statusCode}).");

                    try
                    {
                        string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return JObject.Parse(content);
                    }
                    catch (Exception parseEx)
                    {
                        throw new OverpassQueryException(OverpassFailureKind.Unknown,
                            "Overpass responded, but the response could not be parsed. (" + parseEx.Message + ")");
                    }
                }
            }
        }

        /// Maps a failure kind to the message severity it should report at in Grasshopper.
        public static GH_RuntimeMessageLevel MapFailureLevel(OverpassFailureKind kind)
        {
            // Transient kinds map to Warning, so a busy or slow server is not shown as a component
            // failure; any unlisted enum value falls through to Error.
            switch (kind)
            {
                case OverpassFailureKind.RateLimited:
                case OverpassFailureKind.ServerBusy:
                case OverpassFailureKind.GatewayError:
                case OverpassFailureKind.Timeout:
                    return GH_RuntimeMessageLevel.Warning;
                case OverpassFailureKind.NetworkError:
                case OverpassFailureKind.Unknown:
                    return GH_RuntimeMessageLevel.Error;
                default:
                    return GH_RuntimeMessageLevel.Error;
            }
        }

        /// <summary>
        /// Network errors and unexpected or unparseable responses are left out, so QueryWithRetry
        /// surfaces them on the first attempt.
        /// </summary>
        private static bool IsRetryable(OverpassFailureKind kind)
        {
            return kind == OverpassFailureKind.RateLimited
                || kind == OverpassFailureKind.ServerBusy
                || kind == OverpassFailureKind.GatewayError
                || kind == OverpassFailureKind.Timeout;
        }

        private static string DescribeKindShort(OverpassFailureKind kind)
        {
            switch (kind)
            {
                case OverpassFailureKind.RateLimited: return "Rate limited (429)";
                case OverpassFailureKind.ServerBusy: return "Server busy (503)";
                case OverpassFailureKind.GatewayError: return "Gateway error";
                case OverpassFailureKind.Timeout: return "Request timed out";
                default: return "Request failed";
            }
        }

        /// Wraps Query() with retry-and-backoff for transient failures; surfaces non-retryable failures immediately.
        public static JObject QueryWithRetry(string query, int queryTimeoutSeconds,
            CancellationToken runToken, Action<string> onStatusUpdate)
        {
            // Three waits give four attempts in total. Failures on attempts 1, 2 and 3 wait 5, 15
            // and 30 seconds, and a fourth retryable failure is rethrown with a note that the loop
            // gave up.
            int[] retryDelays = { 5, 15, 30 };
            int maxAttempts = retryDelays.Length + 1;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    return Query(query, queryTimeoutSeconds, runToken);
                }
                catch (OverpassQueryException ex) when (IsRetryable(ex.Kind) && attempt < maxAttempts)
                {
                    int delay = retryDelays[attempt - 1];
                    // The counter shows retries out of three, so the first retry reads attempt 1/3
                    // and the final try gets no message.
                    onStatusUpdate?.Invoke($"{DescribeKindShort(ex.Kind)} -- retrying in {delay}s " +
                        $"(attempt {attempt}/{maxAttempts - 1})...");
                    // Waiting on runToken means a cancel during backoff ends the loop with
                    // OperationCanceledException instead of waiting out the delay.
                    Task.Delay(TimeSpan.FromSeconds(delay), runToken).GetAwaiter().GetResult();
                }
                catch (OverpassQueryException ex) when (IsRetryable(ex.Kind))
                {
                    // This catch is reached only on the last attempt; non-retryable kinds match
                    // neither filter and propagate from Query with their message unchanged.
                    throw new OverpassQueryException(ex.Kind,
                        ex.Message + $" (gave up after {maxAttempts} attempts)");
                }
            }
            throw new OverpassQueryException(OverpassFailureKind.Unknown, "Retry loop exited unexpectedly.");
        }
    }
}
