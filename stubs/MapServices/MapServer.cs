// Stand-in for the Overpass / Nominatim / Streetside metadata servers, written for this project's callers
// (OverpassClient, NominatimClient and the StreetsideApiClient). No network exists on the build machines:
// every answer is computed from the request and the hand-made files in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StreetDataInsight.Stubs.MapServices
{
    public sealed class MapServer
    {
        private readonly OsmData _osm;
        private readonly OverpassHandler _overpass;
        private readonly NominatimHandler _nominatim;
        private readonly StreetsideHandler _streetside;
        private HttpListener _listener;
        private Thread _loop;
        private int _requestCount;

        /// <param name="dataFolder">Folder holding city.osm and streetside.json; defaults to "data" beside this assembly.</param>
        public MapServer(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Path.Combine(Path.GetDirectoryName(typeof(MapServer).Assembly.Location), "data");
            _osm = OsmData.Load(Path.Combine(DataFolder, "city.osm"));
            _overpass = new OverpassHandler(_osm);
            _nominatim = new NominatimHandler(_osm);
            _streetside = new StreetsideHandler(Path.Combine(DataFolder, "streetside.json"));
        }

        public string DataFolder { get; }

        /// <summary>"http://127.0.0.1:PORT" (no trailing slash) once started.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Number of HTTP requests received since construction (any path, any answer).</summary>
        public int RequestCount => Volatile.Read(ref _requestCount);

        public void Start(int port)
        {
            if (_listener != null) throw new InvalidOperationException("Already started.");
            // Listens only on the loopback address at the given port, unlike the public Overpass,
            // Nominatim and Streetside services, which answer over the network under their own
            // host names.
            BaseUrl = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _loop = new Thread(AcceptLoop) { IsBackground = true, Name = "MapServer" };
            _loop.Start();
        }

        public void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener == null) return;
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
            _loop?.Join(2000);
        }

        /// <summary>A TCP port that was free on 127.0.0.1 a moment ago.</summary>
        public static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : FindFreePort();
            var server = new MapServer(args.Length > 1 ? args[1] : null);
            server.Start(port);
            Console.WriteLine("MapServices listening on " + server.BaseUrl + " (data: " + server.DataFolder + ")");
            Console.WriteLine("  POST /api/interpreter   GET /search   GET /reverse   GET /mapcontrol/HumanScaleServices/GetBubbles.ashx   (Enter stops)");
            // Without a console (stdin closed, e.g. started in the background) run until killed.
            if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            server.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener?.GetContext(); }
                catch (Exception) { return; } // listener stopped
                if (context == null) return;
                Interlocked.Increment(ref _requestCount);
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Reply reply;
            try
            {
                string path = request.Url.AbsolutePath.TrimEnd('/');
                Dictionary<string, string> query = ParseForm(request.Url.Query.TrimStart('?'));
                string body = "";
                if (request.HasEntityBody)
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();

                if (path == "/api/interpreter" && (request.HttpMethod == "POST" || request.HttpMethod == "GET"))
                    reply = _overpass.Handle(OverpassHandler.ExtractQuery(body, request.ContentType, query));
                else if (path == "/search" && request.HttpMethod == "GET")
                    reply = _nominatim.Search(query);
                else if (path == "/reverse" && request.HttpMethod == "GET")
                    reply = _nominatim.Reverse(query);
                else if (path == StreetsideHandler.BubblesPath && request.HttpMethod == "GET")
                    reply = _streetside.Handle(query);
                else
                    reply = Reply.Text(404, "Not found: " + request.HttpMethod + " " + request.Url.AbsolutePath);
            }
            catch (Exception ex)
            {
                // Any exception while reading the request or building the answer becomes a 500
                // whose plain-text body holds the exception's full text, which the public Overpass
                // and Nominatim services do not send as their errors.
                reply = Reply.Text(500, "Stand-in server error: " + ex);
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { } // the client went away
        }

        /// <summary>Parses "a=1&amp;b=x+y" (URL query or form body) into a case-insensitive dictionary.</summary>
        internal static Dictionary<string, string> ParseForm(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                string value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                result[key] = value;
            }
            return result;
        }
    }

    /// <summary>An HTTP answer: status, content type and body text.</summary>
    internal sealed class Reply
    {
        public int Status;
        public string ContentType;
        public string Body;

        public static Reply Json(string json) => new Reply { Status = 200, ContentType = "application/json; charset=utf-8", Body = json };
        public static Reply Text(int status, string text) => new Reply { Status = status, ContentType = "text/plain; charset=utf-8", Body = text };
    }
}
