/*
 * Reads a tree of Street View URL strings, unescapes each one and takes a location, pano ID,
 * heading, pitch and field of view from whichever URL layout matches. It writes five output trees
 * that keep the input's paths and item indices. When a maps.app.goo.gl short link yields neither a
 * location nor a pano ID, the link is expanded by loading it in a hidden WebView2 on its own STA
 * thread, and the final address is cached in a static dictionary shared by all instances. Parsed
 * locations are also kept as points (longitude as X, latitude as Y), which the viewport preview
 * draws while the component is selected. The file also declares a small record that holds a
 * tracked feature's position, age, creation frame and active flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using StreetDataInsight.Properties;

using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino.Display;
using Rhino.Geometry;

namespace StreetDataInsight
{
    public class URL_Deconstructor : GH_Component
    {
        /// <summary>
        /// Navigation timeout for short-link resolution; the waiting thread allows this plus 2000
        /// ms before it gives up.
        /// </summary>
        private const int ShortlinkResolveTimeoutMs = 8000;

        /// <summary>
        /// Maps a raw short URL to its resolved address. Being static, it lasts across solutions
        /// and component instances. Only successful resolutions are stored, so a link that failed
        /// is tried again on the next solve.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _shortlinkCache =
            new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Points drawn by DrawViewportWires; replaced at the start of every solve, so old points
        /// disappear even when the input is empty.
        /// </summary>
        private List<Point3d> _geoPoints = new List<Point3d>();

        public URL_Deconstructor()
          : base("StreetView | URL Deconstructor", "URL Deconstructor", "Deconstructs Google Street View links to extract referenced parameters.", "StreetDataInsight", "04 | StreetView") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access lets every output tree mirror the input's branch paths one to one.
            pManager.AddTextParameter("URL", "URL", "Google Street View URLs to deconstruct.", GH_ParamAccess.tree);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Location", "Loc", "Locations referenced in the URLs, in the format \"latitude,longitude\".", GH_ParamAccess.tree);
            pManager.AddTextParameter("Pano ID", "PanoID", "Panorama IDs, when available.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Heading", "Hdg", "Camera compass headings in degrees.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Pitch", "Pitch", "Camera pitch angles in degrees.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("FOV", "FOV", "Fields of view in degrees.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var URLTree = new GH_Structure<GH_String>();
            DA.GetDataTree(0, out URLTree);

            _geoPoints = new List<Point3d>();

            if (URLTree == null || URLTree.IsEmpty)
            {
                return;
            }

            var Location = new GH_Structure<GH_String>();
            var PanoId = new GH_Structure<GH_String>();
            var Heading = new GH_Structure<GH_Number>();
            var Pitch = new GH_Structure<GH_Number>();
            var FOV = new GH_Structure<GH_Number>();

            for (int p = 0; p < URLTree.PathCount; p++)
            {
                var path = URLTree.Paths[p];
                var branch = URLTree.Branches[p];

                // An empty branch still gets its path in all five outputs, so downstream structure
                // matches the input.
                if (branch.Count == 0)
                {
                    Location.EnsurePath(path);
                    PanoId.EnsurePath(path);
                    Heading.EnsurePath(path);
                    Pitch.EnsurePath(path);
                    FOV.EnsurePath(path);
                    continue;
                }

                for (int i = 0; i < branch.Count; i++)
                {
                    // Null items and blank strings both put null at the same index in all five
                    // outputs, which keeps items aligned across outputs.
                    string rawInput = branch[i] != null ? branch[i].Value : null;

                    if (string.IsNullOrWhiteSpace(rawInput))
                    {
                        Location.Insert(null, path, i);
                        PanoId.Insert(null, path, i);
                        Heading.Insert(null, path, i);
                        Pitch.Insert(null, path, i);
                        FOV.Insert(null, path, i);
                        continue;
                    }

                    // Unescaping turns encoded separators into the literal characters the regexes
                    // look for; for example "cbll=40.7%2C-74.0" becomes "cbll=40.7,-74.0".
                    string decodedUrl = SafeUnescape(rawInput);

                    ExtractAll(
                        decodedUrl,
                        out string locStr,
                        out double? heading,
                        out double? fov,
                        out double? pitch,
                        out string pano);

                    // shortlink follow only when needed
                    if (locStr == null && pano == null && decodedUrl.Contains("maps.app.goo.gl"))
                    {
                        // The raw input, not the decoded form, is sent to the browser and used as
                        // the cache key.
                        string resolved = ResolveShortlinkBlocking(rawInput);
                        if (resolved != null)
                        {
                            string resolvedDecoded = SafeUnescape(resolved);
                            ExtractAll(
                                resolvedDecoded,
                                out string loc2,
                                out double? heading2,
                                out double? fov2,
                                out double? pitch2,
                                out string pano2);

                            // Every value from the resolved address replaces the first pass, nulls
                            // included.
                            locStr = loc2;
                            heading = heading2;
                            fov = fov2;
                            pitch = pitch2;
                            pano = pano2;
                        }
                    }

                    Location.Insert(locStr != null ? new GH_String(locStr) : null, path, i);
                    PanoId.Insert(pano != null ? new GH_String(pano) : null, path, i);
                    Heading.Insert(heading.HasValue ? new GH_Number(heading.Value) : null, path, i);
                    Pitch.Insert(pitch.HasValue ? new GH_Number(pitch.Value) : null, path, i);
                    FOV.Insert(fov.HasValue ? new GH_Number(fov.Value) : null, path, i);

                    if (locStr != null)
                    {
                        // For example "40.75,-73.98" becomes the point (-73.98, 40.75, 0). Only a
                        // two-part string whose parts both parse is drawn; the Location text is
                        // output either way.
                        string[] coords = locStr.Split(',');
                        if (coords.Length == 2 &&
                            double.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                            double.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                        {
                            _geoPoints.Add(new Point3d(lon, lat, 0));
                        }
                    }
                }
            }

            DA.SetDataTree(0, Location);
            DA.SetDataTree(1, PanoId);
            DA.SetDataTree(2, Heading);
            DA.SetDataTree(3, Pitch);
            DA.SetDataTree(4, FOV);
        }

        /// <summary>
        /// Chooses one parser by substring tests: cbll and cbp without "panoid=" go to
        /// ParseTemplate1, cbll with "panoid=" to ParseTemplate2, and "/@" with "panoid" to
        /// ParseTemplate4. Otherwise location, heading, fov and pitch stay null. The pano ID is
        /// searched separately on every URL, so it can be found even when no template matches.
        /// </summary>
        private void ExtractAll(string decodedUrl, out string loc, out double? heading, out double? fov, out double? pitch, out string pano)
        {
            loc = null;
            heading = null;
            fov = null;
            pitch = null;

            if (decodedUrl.Contains("cbll=") && decodedUrl.Contains("cbp=") && !decodedUrl.Contains("panoid="))
            {
                ParseTemplate1(decodedUrl, out loc, out heading, out fov, out pitch);
            }
            else if (decodedUrl.Contains("cbll=") && decodedUrl.Contains("panoid="))
            {
                ParseTemplate2(decodedUrl, out loc, out heading, out fov, out pitch);
            }
            else if (decodedUrl.Contains("/@") && decodedUrl.Contains("panoid"))
            {
                ParseTemplate4(decodedUrl, out loc, out heading, out fov, out pitch);
            }

            pano = TryExtractPanoId(decodedUrl);
        }

        /// <summary>
        /// Needs both the cbll and the cbp match, or every value stays null. In cbp the first field
        /// is skipped, the third must be a literal 0, and pitch is negated; for example
        /// "cbp=12,90,0,75,-10" gives heading 90, fov 75 and pitch 10.
        /// </summary>
        private void ParseTemplate1(string u, out string loc, out double? heading, out double? fov, out double? pitch)
        {
            loc = null;
            heading = null;
            fov = null;
            pitch = null;

            var llMatch = Regex.Match(u, @"cbll=([\-0-9\.]+),([\-0-9\.]+)");
            var pMatch = Regex.Match(u, @"cbp=[0-9\.]+,([\-0-9\.]+),0,([\-0-9\.]+),([\-0-9\.]+)");

            if (llMatch.Success && pMatch.Success)
            {
                string lat = llMatch.Groups[1].Value;
                string lon = llMatch.Groups[2].Value;
                loc = $"{lat},{lon}";

                heading = ParseInvariant(pMatch.Groups[1].Value);
                fov = ParseInvariant(pMatch.Groups[2].Value);
                // If the pitch text matches but does not parse, the null falls back to 0 before
                // negation.
                pitch = -(ParseInvariant(pMatch.Groups[3].Value) ?? 0);
            }
        }

        private void ParseTemplate2(string u, out string loc, out double? heading, out double? fov, out double? pitch)
        {
            loc = null;
            heading = null;
            fov = null;
            pitch = null;

            var llMatch = Regex.Match(u, @"cbll=([\-0-9\.]+),([\-0-9\.]+)");
            // This layout leaves empty fields between values, and pitch is shifted by -90; for
            // example "cbp=,120,,80,,100" gives heading 120, fov 80 and pitch 10.
            var pMatch = Regex.Match(u, @"cbp=,([\-0-9\.]+),,([\-0-9\.]+),,([\-0-9\.]+)");

            if (llMatch.Success && pMatch.Success)
            {
                string lat = llMatch.Groups[1].Value;
                string lon = llMatch.Groups[2].Value;
                loc = $"{lat},{lon}";

                heading = ParseInvariant(pMatch.Groups[1].Value);
                fov = ParseInvariant(pMatch.Groups[2].Value);
                pitch = (ParseInvariant(pMatch.Groups[3].Value) ?? 0) - 90.0;
            }
        }

        private void ParseTemplate4(string u, out string loc, out double? heading, out double? fov, out double? pitch)
        {
            loc = null;
            heading = null;
            fov = null;
            pitch = null;

            // The location comes from the two numbers after "/@". Without that match, all four
            // values stay null.
            var atMatch = Regex.Match(u, @"/@([\-0-9\.]+),([\-0-9\.]+)");
            if (!atMatch.Success) return;

            string lat = atMatch.Groups[1].Value;
            string lon = atMatch.Groups[2].Value;
            loc = $"{lat},{lon}";

            // The parameter segment is the text after the coordinates up to the next slash; for
            // example "/@40.7,-74.0,3a,75y,90h,95t/data" gives "3a,75y,90h,95t". If no slash
            // follows, the whole URL is searched instead.
            var paramMatch = Regex.Match(u, @"/@[\-0-9\.]+,[\-0-9\.]+,([^/]+)/");
            string paramStr = paramMatch.Success ? paramMatch.Groups[1].Value : u;

            // Each value is the first number directly before its suffix letter, so the example
            // gives fov 75 and heading 90.
            var yMatch = Regex.Match(paramStr, @"([0-9\.]+)y");
            var hMatch = Regex.Match(paramStr, @"([0-9\.]+)h");
            var tMatch = Regex.Match(paramStr, @"([\-0-9\.]+)t");

            fov = yMatch.Success ? ParseInvariant(yMatch.Groups[1].Value) : null;
            heading = hMatch.Success ? ParseInvariant(hMatch.Groups[1].Value) : null;
            // The example's 95t becomes pitch 5. A missing t gives pitch 0, while a missing y or h
            // leaves fov or heading null.
            pitch = tMatch.Success ? (ParseInvariant(tMatch.Groups[1].Value) ?? 0) - 90.0 : 0.0;
        }

        /// <summary>
        /// Uses the invariant culture, so "." is always the decimal separator whatever the machine
        /// locale. Text the regexes accept but that is not a number, such as "1.2.3" or "-",
        /// returns null.
        /// </summary>
        private double? ParseInvariant(string s)
        {
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                return val;
            return null;
        }

        /// <summary>
        /// If unescaping throws, the input comes back unchanged and parsing goes on with the
        /// encoded text.
        /// </summary>
        private string SafeUnescape(string raw)
        {
            try { return Uri.UnescapeDataString(raw); }
            catch { return raw; }
        }

        /// <summary>
        /// Tries four patterns in order, and the first match wins: an explicit panoid= value, the
        /// !4s data field, F: style IDs and CAoS style IDs. The lookarounds on the last two stop a
        /// match from starting or ending inside a longer token.
        /// </summary>
        private string TryExtractPanoId(string decodedUrl)
        {
            if (string.IsNullOrEmpty(decodedUrl))
                return null;

            // The value runs up to the next &, !, ? or #, so trailing query or data parameters are
            // not included.
            var m = Regex.Match(decodedUrl, @"panoid=([^&!?#]+)");
            if (m.Success)
                return m.Groups[1].Value;

            m = Regex.Match(decodedUrl, @"!4s([^!&?#]+)");
            if (m.Success)
                return m.Groups[1].Value;

            // F:-style pano IDs used by newer Google Maps URLs
            m = Regex.Match(decodedUrl, @"(?<![A-Za-z0-9_])(F:[A-Za-z0-9_\-]{10,40})(?![A-Za-z0-9_\-])");
            if (m.Success)
                return m.Groups[1].Value;

            // old CAoS-style pano IDs
            m = Regex.Match(decodedUrl, @"(?<![A-Za-z0-9_])(CAoS[A-Za-z0-9\-_.=]{10,})(?=[^A-Za-z0-9\-_.=]|$)");
            if (m.Success)
                return m.Groups[1].Value;

            return null;
        }

        /// <summary>
        /// Blocks the calling thread until a hidden browser on a separate STA thread finishes or
        /// the wait runs out. It returns the address the browser ends on, or null.
        /// </summary>
        private string ResolveShortlinkBlocking(string shortUrl)
        {
            if (string.IsNullOrWhiteSpace(shortUrl))
                return null;

            if (_shortlinkCache.TryGetValue(shortUrl, out string cached))
                return cached;

            string resolvedUrl = null;

            // Set only in the thread's finally block after cleanup, so success, error and timeout
            // all release the waiter.
            var done = new ManualResetEventSlim(false);

            var thread = new Thread(() =>
            {
                Form form = null;
                WebView2 webView = null;
                CancellationTokenSource cts = null;

                try
                {
                    // Cancels after ShortlinkResolveTimeoutMs, which ends the wait for navigation
                    // in ResolveNavigationAsync.
                    cts = new CancellationTokenSource(ShortlinkResolveTimeoutMs);

                    // Off-screen, fully transparent form kept out of the taskbar; it hosts the
                    // browser control, and this code never shows it.
                    form = new Form
                    {
                        ShowInTaskbar = false,
                        FormBorderStyle = FormBorderStyle.None,
                        StartPosition = FormStartPosition.Manual,
                        Location = new System.Drawing.Point(-32000, -32000),
                        Width = 16,
                        Height = 16,
                        Opacity = 0
                    };

                    // 強制 create handle
                    _ = form.Handle;

                    webView = new WebView2
                    {
                        Width = 16,
                        Height = 16
                    };

                    form.Controls.Add(webView);

                    // 強制 create WebView2 handle
                    _ = webView.Handle;

                    // Not awaited: its continuations run on this thread's message loop, started
                    // below. Its finally block calls ExitThread to end that loop, and its callback
                    // writes resolvedUrl from this thread.
                    _ = ResolveNavigationAsync(
                        webView,
                        shortUrl,
                        cts.Token,
                        url => resolvedUrl = url);

                    // Runs a message loop with no main form; it returns only when
                    // ResolveNavigationAsync calls Application.ExitThread.
                    Application.Run();
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    try { webView?.Dispose(); } catch { }
                    try { form?.Dispose(); } catch { }
                    try { cts?.Dispose(); } catch { }
                    done.Set();
                }
            });

            // WebView2 and WinForms controls need a single-threaded apartment. As a background
            // thread it does not keep the process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();

            // Allows 2000 ms beyond the navigation timeout for environment start-up and cleanup.
            // If the signal has not come by then, null is returned and nothing is cached.
            bool finished = done.Wait(ShortlinkResolveTimeoutMs + 2000);

            if (finished && resolvedUrl != null)
                _shortlinkCache[shortUrl] = resolvedUrl;

            return finished ? resolvedUrl : null;
        }

        private async Task ResolveNavigationAsync(WebView2 webView, string shortUrl, CancellationToken token, Action<string> onSuccess)
        {
            try
            {
                // Gives the resolver its own browser profile folder under the user's local
                // application data.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "StreetDataInsight",
                    "WebView2Data_Resolver");

                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                await webView.EnsureCoreWebView2Async(environment);

                // Marking pop-up requests as handled keeps all navigation inside this control.
                webView.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    e.Handled = true;
                };

                // Completes with NavigationCompleted's success flag. The token registration
                // cancels it on timeout, which makes the await throw OperationCanceledException.
                var navigationTcs = new TaskCompletionSource<bool>();

                webView.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    navigationTcs.TrySetResult(e.IsSuccess);
                };

                webView.CoreWebView2.Navigate(shortUrl);

                using (token.Register(() => navigationTcs.TrySetCanceled()))
                {
                    bool ok = await navigationTcs.Task;

                    if (ok)
                    {
                        // After a successful navigation, waits 800 ms (still cancellable) before
                        // reading Source, so the reported address reflects any further navigation
                        // in that time.
                        await Task.Delay(800, token);
                        onSuccess(webView.CoreWebView2.Source);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // timeout, ignore
            }
            catch
            {
                // timeout or failure, ignore
            }
            finally
            {
                // Runs on every path (resolved, failed or cancelled) and ends the resolver
                // thread's message loop, which lets that thread dispose its objects and signal the
                // waiter.
                try { Application.ExitThread(); } catch { }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Resources.URL_Deconstructor;

        public override Guid ComponentGuid => new Guid("76c3d1c7-0636-4375-b212-7b1f2a6d1969");

        public override bool IsPreviewCapable => true;

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            var doc = OnPingDocument();
            // Points are drawn only while this component is among the document's selected objects;
            // they lie in a longitude/latitude plane at Z = 0.
            if (doc != null && doc.SelectedObjects().Any(obj => obj.InstanceGuid == InstanceGuid))
            {
                foreach (Point3d pt in _geoPoints)
                {
                    args.Display.DrawPoint(pt, PointStyle.RoundSimple, Color.Black, Color.Red, 10, 0, 4, 0, true, true);
                }
            }
        }
    }

    /// <summary>
    /// Plain state holder: the constructor records the creation frame index, starts Age at 0 and
    /// sets IsActive to true.
    /// </summary>
    public class TrackedFeature
    {
        public OpenCvSharp.Point2f Position { get; set; }
        public int Age { get; set; }
        public int FrameCreated { get; set; }
        public bool IsActive { get; set; }

        public TrackedFeature(OpenCvSharp.Point2f pos, int frameIdx)
        {
            Position = pos;
            Age = 0;
            FrameCreated = frameIdx;
            IsActive = true;
        }
    }
}
