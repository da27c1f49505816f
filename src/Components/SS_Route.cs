/*
 * Opens a WinForms window hosting a WebView2 Streetside viewer, records each panorama the user
 * steps to, and outputs the visited keys, lat/lon strings, a route polyline and camera vectors.
 * SolveInstance reacts to the Run toggle. Switching it off clears the recorded data and hides the
 * window. Switching it on, with a parseable location and no visible window, builds a new form and
 * starts WebView2 setup without awaiting it. The page talks back through web messages:
 * bubbleSelected appends to or trims the route, and requestNearby fetches nearby bubbles and posts
 * them back as JSON. Route data lives in four static lists changed in lockstep, so index i in each
 * describes one visited panorama, and each recorded change expires the solution so outputs and
 * preview redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Rhino.Display;
using System.Drawing;
using System.IO;

namespace StreetDataInsight
{
    /// <summary>
    /// Because the form, browser and route lists are static, every instance of this component on
    /// the canvas shares one window and one recorded route.
    /// </summary>
    public class StreetSide_Route : GH_Component
    {
        // ====================== CONSTANTES ======================
        private const double DefaultLoadRadiusMeters = 300.0;

        // ========== VARIABLES ESTÁTICAS (persisten entre soluciones) ==========
        private static Form browserForm = null;
        /// <summary>
        /// The single WebView2 control inside browserForm; FormClosed disposes it and sets it to
        /// null, and CreateBrowserForm makes a new one.
        /// </summary>
        private static WebView2 browser = null;
        /// <summary>
        /// First of four parallel lists: HandleBubbleSelected adds one entry to each, and
        /// RemoveLastItems removes the same count from each.
        /// </summary>
        private static List<string> panoIds = new List<string>();
        private static List<string> locations = new List<string>();
        private static List<Vector3d> cameraValues = new List<Vector3d>();
        /// <summary>
        /// Points store longitude as X and latitude as Y, in degrees, with Z always zero.
        /// </summary>
        private static List<Point3d> routePoints = new List<Point3d>();
        /// <summary>
        /// Minimum step, in approximate meters, before a new panorama is recorded; see
        /// IsSignificantMovement.
        /// </summary>
        private static double movementTolerance = 5.0;

        // Control de estado
        private static bool browserInitialized = false;
        /// <summary>
        /// True from NavigateToString until NavigationCompleted fires; HandleBubbleSelected ignores
        /// messages while it is set.
        /// </summary>
        private static bool isInitializing = false;
        /// <summary>
        /// Set only when the close reason is UserClosing; FormClosed then drops the form reference.
        /// </summary>
        private static bool userClosedForm = false;
        private static bool formIsClosing = false;
        private static string lastRunLocation = "";
        private static bool lastRunState = false;
        /// <summary>
        /// Key of the last panorama handled, so a repeated bubbleSelected for the same key is
        /// ignored.
        /// </summary>
        private static string lastProcessedKey = "";
        private List<string> lastSentPanoIds = new List<string>();

        #region Initialization

        public StreetSide_Route()
          : base("StreetSide | Route Tracker", "Route Tracker",
              "Provides a window to explore Bing Street Side and logs the panorama traversal to reconstruct georeferenced routes.",
              "StreetDataInsight", "05 | Streetside")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Parsed by TryParseLocation with the invariant culture, so decimals need a dot and
            // the single comma separates latitude from longitude.
            pManager.AddTextParameter("Location", "Loc", "Initial latitude and longitude as \"lat, lon\". Only read when the browser is (re)started.", GH_ParamAccess.item);
            // X is passed on as heading and Y as pitch when the page is built.
            pManager.AddVectorParameter("Camera", "Camera", "Initial camera orientation as Vector (Heading, Pitch, Roll). Only read when the browser is (re)started. Roll is currently ignored.", GH_ParamAccess.item, new Vector3d(0, 0, 0));
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger opening the Street Side browser and start navigation tracking.", GH_ParamAccess.item, false);

            // Optional so the component can run without a location; SolveInstance then only
            // refreshes the outputs.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Pano ID", "PanoID", "Visited panorama keys.", GH_ParamAccess.list);
            pManager.AddTextParameter("Locations", "Loc", "Visited georeferenced locations (lat,lon).", GH_ParamAccess.list);
            // Set only when at least two points exist; its coordinates are raw longitude/latitude
            // degrees.
            pManager.AddCurveParameter("Route", "Route", "Route curve reconstructed from tracked points.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Camera", "Camera", "Camera orientation vectors (Heading, Pitch, Roll) at each tracked point.", GH_ParamAccess.list);
        }

        #endregion

        #region Solve Instance

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string location = null;
            Vector3d camera = new Vector3d(0.0, 0.0, 0.0);
            bool run = false;

            DA.GetData(0, ref location);
            DA.GetData(1, ref camera);
            DA.GetData(2, ref run);

            // A true-to-false change of Run clears data and control flags and hides the window;
            // the outputs then come out empty because the lists were cleared.
            if (!run)
            {
                if (lastRunState != run)
                {
                    ResetAllData();
                    CloseAndDisposeForm();
                }
                lastRunState = run;
                UpdateOutputs(DA);
                return;
            }

            lastRunState = run;

            if (string.IsNullOrWhiteSpace(location))
            {
                UpdateOutputs(DA);
                return;
            }

            // A malformed location leaves any existing window and data untouched and only warns.
            if (!TryParseLocation(location, out double lat, out double lon))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Location debe tener el formato \"lat, lon\".");
                UpdateOutputs(DA);
                return;
            }

            // Si el formulario está abierto y visible, no hacer nada más
            if (browserForm != null && !browserForm.IsDisposed && browserForm.Visible && !formIsClosing)
            {
                UpdateOutputs(DA);
                return;
            }

            // Preparar para nueva instancia
            lastRunLocation = location;

            // Recorded data is cleared only when the browser is no longer flagged as initialized.
            if (!browserInitialized)
            {
                // Limpiar datos sin tocar variables de control del browser
                ResetSessionData();
            }

            InitializeLists();
            userClosedForm = false;
            formIsClosing = false;

            // Cerrar form anterior si existe y no está disposed
            if (browserForm != null && !browserForm.IsDisposed)
            {
                // Close is marshalled onto the form's thread through Invoke; the reference is
                // dropped afterwards so a fresh form replaces it.
                browserForm.Invoke(() =>
                {
                    browserForm.Close();

                });
                browserForm = null;
            }

            // Crear y mostrar nueva instancia
            browserInitialized = true;
            // The form and its WebView2 must exist before InitializeWebView2Async runs, since that
            // method uses the static browser field; its Task is discarded, so Show runs while the
            // WebView2 is still being prepared.
            CreateBrowserForm();
            _ = InitializeWebView2Async(lat, lon, camera.X, camera.Y);
            browserForm.Show();

            UpdateOutputs(DA);
        }

        /// <summary>
        /// Example: "47.6, -122.3" splits into two parts and parses as lat 47.6, lon -122.3; "47,6,
        /// -122,3" yields four parts and fails, as does a lone number.
        /// </summary>
        private static bool TryParseLocation(string text, out double lat, out double lon)
        {
            lat = 0.0;
            lon = 0.0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            var parts = text.Split(',');
            if (parts.Length != 2)
                return false;

            return double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
        }

        #endregion

        #region WebView2

        private void CreateBrowserForm()
        {
            browserForm = new Form
            {
                Text = "StreetSide | Route Tracker",
                Width = 1200,
                Height = 800,
                StartPosition = FormStartPosition.CenterScreen,
                Icon = Properties.Resources.SDI,
                ShowInTaskbar = true
            };

            browser = new WebView2
            {
                Dock = DockStyle.Fill
            };

            browserForm.Controls.Add(browser);

            // A close with reason None is cancelled and turned into Hide so the form survives; a
            // user close marks the session ended so the next run builds a new form.
            browserForm.FormClosing += (sender, args) =>
            {
                formIsClosing = true;

                if (args.CloseReason == CloseReason.UserClosing)
                {
                    userClosedForm = true;
                    browserInitialized = false;
                }
                else if (args.CloseReason == CloseReason.None)
                {
                    // Si es una reasignación programática (Hide para reuse),
                    // cancelar el cierre
                    args.Cancel = true;
                    browserForm.Hide();    // Ocultar en lugar de cerrar
                    formIsClosing = false;
                    return;
                }

            };

            // Runs only for closes that were not cancelled; the WebView2 is always disposed here,
            // while the form reference is cleared only after a user close.
            browserForm.FormClosed += (sender, args) =>
            {
                browser?.Dispose();
                browser = null;

                if (userClosedForm)
                {
                    browserForm = null;
                }

                // Resetear flags SIEMPRE cuando el form se destruye
                browserInitialized = false;
            };
        }

        /// <summary>
        /// Oculta el browserForm existente (llamado al apagar el run booleano)
        /// </summary>
        private void CloseAndDisposeForm()
        {
            // Only hides a visible, undisposed form; the form and its WebView2 stay alive.
            if (browserForm != null && !browserForm.IsDisposed && browserForm.Visible)
            {
                browserForm.Invoke(() =>
                {
                    browserForm.Hide(); // Hide en lugar de Close
                });
            }
        }

        /// <summary>
        /// Order matters: environment, CoreWebView2, settings and handlers, then navigation, so the
        /// message handler is attached before the page can send anything.
        /// </summary>
        private async Task InitializeWebView2Async(double lat, double lon, double heading, double pitch)
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // A fixed profile folder under LocalApplicationData holds this component's
                // WebView2 user data.
                var userDataFolder = Path.Combine(localAppData, "StreetDataInsight", "WebView2Data_Streetside");

                var environment = await CoreWebView2Environment.CreateAsync(
                    null, userDataFolder, null);

                await browser.EnsureCoreWebView2Async(environment);

                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // Marking new-window requests as handled stops the page from opening extra
                // windows.
                browser.CoreWebView2.NewWindowRequested += (sender, args) => { args.Handled = true; };

                browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

                // Buscar nearest para centrar
                StreetsideBubble nearest = null;

                // A failed nearest-bubble lookup is ignored and the page is centered on the input
                // coordinates instead.
                try
                {
                    nearest = await StreetsideApiClient.GetNearestBubbleAsync(lat, lon);
                }
                catch (Exception)
                {
                }

                double centerLat = nearest?.Lat ?? lat;
                double centerLon = nearest?.Lon ?? lon;

                var html = StreetsideHtmlBuilder.Build(
                    centerLat,
                    centerLon,
                    heading,
                    pitch,
                    DefaultLoadRadiusMeters);

                isInitializing = true;
                browser.CoreWebView2.NavigateToString(html);

                browser.CoreWebView2.NavigationCompleted += (sender, args) =>
                {
                    isInitializing = false;
                };
            }
            catch (Exception ex)
            {
                // Setup failures show a message box and clear both flags so the browser is no
                // longer treated as initialized or loading.
                MessageBox.Show($"Error inicializando WebView2: {ex.Message}", "Error");
                browserInitialized = false;
                isInitializing = false;
            }
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                // Only bubbleSelected and requestNearby types are acted on; empty messages,
                // malformed JSON and handler exceptions are swallowed.
                string json = args.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(json)) return;

                JObject msg = JObject.Parse(json);
                string type = (string)msg["type"];

                if (type == "bubbleSelected")
                    HandleBubbleSelected(msg);
                else if (type == "requestNearby")
                    HandleRequestNearbyAsync(msg);
            }
            catch (Exception) { }
        }

        #endregion

        #region Message Handlers

        private void HandleBubbleSelected(JObject msg)
        {
            if (isInitializing)
            {
                return;
            }

            // Missing numeric fields default to 0, while a missing key makes the message ignored
            // below.
            string key = (string)msg["key"];
            double lat = (double)(msg["lat"] ?? 0.0);
            double lon = (double)(msg["lon"] ?? 0.0);
            double heading = (double)(msg["heading"] ?? 0.0);
            double pitch = (double)(msg["pitch"] ?? 0.0);
            double roll = (double)(msg["roll"] ?? 0.0);

            if (string.IsNullOrEmpty(key) || key == lastProcessedKey)
                return;

            var newLocation = new Point3d(lon, lat, 0.0);

            // The correction check comes first: returning near an earlier point trims the route
            // back to it instead of appending, and the selected key itself is not stored.
            if (IsRouteCorrection(newLocation))
            {
                HandleRouteCorrection(newLocation);
                lastProcessedKey = key;
                ExpireSolution(true);
                return;
            }

            // Example with tolerance 5: a step of 0.00005 degrees scales to about 5.55 m and is
            // recorded; 0.00004 degrees, about 4.44 m, is skipped and lastProcessedKey stays
            // unchanged.
            if (routePoints.Count <= 0 || IsSignificantMovement(newLocation, movementTolerance))
            {

                panoIds.Add(key);
                locations.Add($"{lat},{lon}");
                cameraValues.Add(new Vector3d(heading, pitch, roll));
                routePoints.Add(newLocation);

                lastProcessedKey = key;

                // Expiring the solution re-runs SolveInstance, which pushes the updated lists to
                // the outputs.
                ExpireSolution(true);
            }
        }

        private async Task HandleRequestNearbyAsync(JObject msg)
        {
            // Declarar fuera para tenerlas disponibles después
            double lon;
            double lat;
            List<StreetsideBubble> bubbles;

            try
            {
                lat = (double)(msg["lat"] ?? 0.0);
                lon = (double)(msg["lon"] ?? 0.0);

                // Requests up to 500 bubbles within DefaultLoadRadiusMeters of the point the page
                // sent.
                bubbles = await StreetsideApiClient.GetBubblesInAreaAsync(
                    lat, lon, DefaultLoadRadiusMeters, 500);

                // Each bubble is reduced to an anonymous object, so the JSON carries exactly these
                // lower-case field names under type bubblesData.
                var payload = JsonConvert.SerializeObject(new
                {
                    type = "bubblesData",
                    bubbles = bubbles.Select(b => new
                    {
                        key = b.Key,
                        lat = b.Lat,
                        lon = b.Lon,
                        heading = b.Heading,
                        pitch = b.Pitch,
                        roll = b.Roll,
                        imageUrl = b.ImageUrl,
                        capturedAt = b.CapturedAt
                    })
                });

                // Enviar respuesta a JS
                if (browser?.CoreWebView2 != null && browserForm != null && !browserForm.IsDisposed)
                {
                    // The post goes through Invoke so it runs on the form's thread.
                    browserForm.Invoke(() =>
                    {
                        browser.CoreWebView2.PostWebMessageAsJson(payload);
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Multiplying the degree distance by 111000 approximates meters; longitude and latitude
        /// are scaled alike.
        /// </summary>
        private static bool IsSignificantMovement(Point3d newLocation, double tolerance)
        {
            if (routePoints.Count == 0) return true;
            Point3d lastPoint = routePoints.Last();
            double distance = lastPoint.DistanceTo(newLocation) * 111000.0;
            return distance > tolerance;
        }

        private static bool IsRouteCorrection(Point3d newLocation)
        {
            if (routePoints.Count < 3) return false;

            // Scans every point except the last two, newest first; with five points it checks
            // indexes 2, 1 and 0 and reports a correction if any lies under 10 m away.
            for (int i = routePoints.Count - 3; i >= 0; i--)
            {
                double distance = routePoints[i].DistanceTo(newLocation) * 111000.0;
                if (distance < 10.0)
                    return true;
            }

            return false;
        }

        private static void HandleRouteCorrection(Point3d correctedLocation)
        {
            if (routePoints.Count < 2) return;

            int closestIndex = -1;
            double minDistance = double.MaxValue;

            // Finds the closest point among all but the last; if it is under 20 m away, every
            // later point is removed. Example: five points with index 1 closest at 8 m removes
            // three items, leaving indexes 0 and 1.
            for (int i = 0; i < routePoints.Count - 1; i++)
            {
                double distance = routePoints[i].DistanceTo(correctedLocation) * 111000.0;
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestIndex = i;
                }
            }

            if (closestIndex >= 0 && minDistance < 20.0)
            {
                int itemsToRemove = routePoints.Count - closestIndex - 1;
                if (itemsToRemove > 0)
                    RemoveLastItems(itemsToRemove);
            }
        }

        private static void RemoveLastItems(int count)
        {
            if (count <= 0) return;

            // Each list loses its last count entries, with start and length clamped so a count
            // larger than a list empties it instead of throwing.
            panoIds.RemoveRange(Math.Max(0, panoIds.Count - count), Math.Min(count, panoIds.Count));
            locations.RemoveRange(Math.Max(0, locations.Count - count), Math.Min(count, locations.Count));
            cameraValues.RemoveRange(Math.Max(0, cameraValues.Count - count), Math.Min(count, cameraValues.Count));
            routePoints.RemoveRange(Math.Max(0, routePoints.Count - count), Math.Min(count, routePoints.Count));
        }

        private static void InitializeLists()
        {
            // Creates only the lists that are null; existing data is kept.
            panoIds ??= new List<string>();
            locations ??= new List<string>();
            cameraValues ??= new List<Vector3d>();
            routePoints ??= new List<Point3d>();
        }

        private static void ResetSessionData()
        {
            (panoIds ??= new List<string>()).Clear();
            (locations ??= new List<string>()).Clear();
            (cameraValues ??= new List<Vector3d>()).Clear();
            (routePoints ??= new List<Point3d>()).Clear();
            // Clearing the key lets the same panorama be recorded again in a new session.
            lastProcessedKey = "";
        }

        private static void ResetBrowserControlVariables()
        {
            // Resets flags only; the form and WebView2 objects are left as they are.
            browserInitialized = false;
            isInitializing = false;
            lastRunLocation = "";
            userClosedForm = false;
            formIsClosing = false;
        }

        private static void ResetAllData()
        {
            ResetSessionData();
            ResetBrowserControlVariables();
        }

        private void UpdateOutputs(IGH_DataAccess DA)
        {
            // With no recorded panoramas every output is set to empty or null, so stale data is
            // not left on the outputs.
            if (panoIds.Count == 0 || locations.Count == 0)
            {
                lastSentPanoIds.Clear();
                DA.SetDataList(0, new List<string>());
                DA.SetDataList(1, new List<string>());
                DA.SetData(2, null);
                DA.SetDataList(3, new List<Vector3d>());
                return;
            }

            lastSentPanoIds = new List<string>(panoIds);

            DA.SetDataList(0, panoIds);
            DA.SetDataList(1, locations);
            // A Polyline needs two points; with one point the Route output is null while the lists
            // still hold that point.
            DA.SetData(2, routePoints.Count >= 2 ? new Polyline(routePoints) : null);
            DA.SetDataList(3, cameraValues);
        }

        #endregion

        #region Viewport Preview

        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Draws the route as a lime polyline three pixels wide and marks the newest point with a
        /// red circle; drawing exceptions are caught so they do not propagate.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            try
            {
                // Dibujar polilínea verde
                if (routePoints?.Count >= 2)
                {
                    args.Display.DrawPolyline(routePoints, Color.Lime, 3);
                }

                // Dibujar punto rojo en la última posición
                if (routePoints?.Count > 0)
                {
                    args.Display.DrawPoint(
                        routePoints.Last(),
                        PointStyle.Circle,
                        Color.Black,  // Borde negro
                        Color.Red,    // Relleno rojo
                        10,           // Radio
                        0f,           // Grosor del borde
                        4f,           // Tamaño secundario
                        0f,           // Rotación
                        true,         
                        true);        
                }
            }
            catch
            {
                // Silenciar errores de preview
            }
        }

        #endregion

        protected override System.Drawing.Bitmap Icon => Properties.Resources.SS_Route;

        /// <summary>
        /// Fixed GUID that identifies this component in saved definitions; changing it breaks files
        /// that reference it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("42A26079-EF9F-4846-A04B-DDAAE88A4C0C");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
