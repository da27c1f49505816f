/*
 * Shows one or more equirectangular panoramas, with optional plane data, in a WebView2 window that
 * runs a generated Three.js page. When Run is true, SolveInstance pairs each non-empty image path
 * with the same-numbered branch of the Map, Planes and Distance trees. It validates them and
 * stores PanoramaData entries in static fields, which every instance of the component shares,
 * along with the window, browser, temp folder and index. A new window is built by
 * CreateViewerForm, then the async InitializeWebView2 maps a virtual host onto the temp folder and
 * loads the first panorama. Prev/Next messages from the page reach NavigatePanorama, which wraps
 * the index and reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Grasshopper.Kernel.Data;

namespace StreetDataInsight
{
    /// <summary>
    /// WebView2-based 360° panorama viewer using Three.js
    /// Supports navigation through multiple panoramas with Prev/Next buttons
    /// </summary>
    public class _360PanoramaViewer : GH_Component
    {
        /// <summary>
        /// Static, so one viewer window serves every instance of the component in the process.
        /// SolveInstance rebuilds it only when it is null or has been disposed, which happens once
        /// the user closes it.
        /// </summary>
        private static Form viewerForm;
        /// <summary>
        /// The browser control docked inside viewerForm. Its CoreWebView2 property stays null until
        /// InitializeWebView2 has awaited EnsureCoreWebView2Async, which is why LoadCurrentPanorama
        /// checks it before running scripts.
        /// </summary>
        private static WebView2 webView;
        /// <summary>
        /// Folder under the system temp path that holds the copied images and the generated page.
        /// It is also the root served under the virtual host name local.panorama, so every file the
        /// page loads must be written here.
        /// </summary>
        private static string tempFolder;
        /// <summary>
        /// Rebuilt from scratch on every run with Run set to true, so the window always navigates
        /// the panoramas of the latest solution. The page's button callbacks reach it through this
        /// static field rather than through a component instance.
        /// </summary>
        private static List<PanoramaData> panoramaList;
        /// <summary>
        /// Zero-based position in panoramaList. SolveInstance resets it to 0 on each run, and
        /// NavigatePanorama wraps it so it stays within 0 to Count - 1 while the list has entries.
        /// </summary>
        private static int currentPanoramaIndex = 0;

        /// <summary>
        /// Besides passing name, nickname, description, category and subcategory to the base class,
        /// the constructor prepares the temp folder. Because tempFolder is static and only set
        /// while null, this happens once per process, not once per component.
        /// </summary>
        public _360PanoramaViewer()
          : base("PointCloud | Panorama Viewer",
                "Panorama Viewer",
                "Displays an equirectangular 360° panoramic image with depth map visualization.",
                "StreetDataInsight", "08 | PointCloud")
        {
            if (tempFolder == null)
            {
                tempFolder = Path.Combine(Path.GetTempPath(), "StreetDataInsight", "PanoramaViewer");

                // Directory.CreateDirectory also creates any missing parent folders, so the nested
                // StreetDataInsight and PanoramaViewer levels need no separate step.
                if (!Directory.Exists(tempFolder))
                {
                    Directory.CreateDirectory(tempFolder);
                }
            }
        }

        /// <summary>
        /// SolveInstance reads inputs by position 0 to 4, so this order must not change. The data
        /// inputs use tree access: branch i of Map, Planes and Distance is paired with the i-th
        /// non-empty path of the flattened Pano tree, not with a branch of the same path name.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Panorama", "Pano", "File path(s) to equirectangular panoramic image(s).", GH_ParamAccess.tree);
            // Each value is the plane number of one depth-map pixel in row-major order, with 0
            // meaning no plane in the viewer. The page derives the map width as round(sqrt(2 *
            // count)) and the height as half of it, so 131072 values give a 512 by 256 map.
            pManager.AddIntegerParameter("Map", "Map", "Plane assignment for every pixel.", GH_ParamAccess.tree);
            // Flat list of normals, three numbers (x, y, z) per plane. Its count must be exactly
            // three times the Distance count, or SolveInstance drops the depth data of that
            // panorama.
            pManager.AddNumberParameter("Planes", "Pln", "Plane normals extracted from depth maps.", GH_ParamAccess.tree);
            // One number per plane, paired by position with the normal triplets. The page uses it
            // as d in the ray distance |d / (v · n)|.
            pManager.AddNumberParameter("Distance", "Dist", "Plane distances from origin.", GH_ParamAccess.tree);
            // Defaults to false, and while it is false SolveInstance returns before opening or
            // refreshing anything.
            pManager.AddBooleanParameter("Run", "Run", "Launch the 360° panorama viewer window.", GH_ParamAccess.item, false);

            // The four data inputs are optional, so a panorama can be shown without any depth
            // data. Only Run stays required.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No outputs - component only visualizes
        }

        /// <summary>
        /// Reads all inputs, builds one PanoramaData per existing image file, then either opens a
        /// new window or reloads the existing one at the first panorama. Warnings skip a single
        /// panorama or only its depth data, while errors end the solve without touching the window.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var pathTree = new GH_Structure<GH_String>();
            var mapTree = new GH_Structure<GH_Integer>();
            var planesTree = new GH_Structure<GH_Number>();
            var distanceTree = new GH_Structure<GH_Number>();
            bool run = false;

            // Inputs are read by the positions set in RegisterInputParams. If Run cannot be read,
            // the local keeps its false value and the method returns below.
            DA.GetDataTree(0, out pathTree);
            DA.GetDataTree(1, out mapTree);
            DA.GetDataTree(2, out planesTree);
            DA.GetDataTree(3, out distanceTree);
            DA.GetData(4, ref run);

            // With Run false nothing is opened or reloaded, so an already open window keeps
            // showing the list from the previous run.
            if (!run)
                return;

            List<string> panoramaPaths = new List<string>();
            // Flattening ignores branch structure: paths are taken in tree order and null or empty
            // entries are dropped. The position in this filtered list, not the branch a path came
            // from, later selects the data branches.
            foreach (var item in pathTree.FlattenData())
            {
                if (item != null && !string.IsNullOrEmpty(item.Value))
                    panoramaPaths.Add(item.Value);
            }

            // Only the absence of any usable path is an error here. Paths that point to missing
            // files are handled one by one in the loop below.
            if (panoramaPaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "No panorama paths provided.");
                return;
            }

            // Replaced rather than appended to, so panoramas from earlier runs are discarded
            // before any file is checked.
            panoramaList = new List<PanoramaData>();

            // panoIndex counts the filtered paths and is also the branch number read from the Map,
            // Planes and Distance trees. A skipped missing file therefore does not shift the
            // pairing: path 2 still reads branch 2.
            for (int panoIndex = 0; panoIndex < panoramaPaths.Count; panoIndex++)
            {
                string panoramaPath = panoramaPaths[panoIndex];

                // A missing file only skips this panorama with a warning. Its data branches are
                // left unused and the next path continues with the next branch number.
                if (string.IsNullOrEmpty(panoramaPath) || !File.Exists(panoramaPath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Panorama {panoIndex}: Invalid or missing file path. Skipping.");
                    continue;
                }

                // EXTRAER DATOS DE TODOS LOS ÁRBOLES
                List<int> mapData = new List<int>();
                // The lists start empty for each panorama, so a tree with fewer branches than
                // paths simply gives that panorama no depth data.
                List<double> planesData = new List<double>();
                List<double> distanceData = new List<double>();
                bool hasDepthData = false;

                // Extraer mapData del path de rama panoIndex
                if (panoIndex < mapTree.PathCount)
                {
                    // Branches are taken by their position in the tree's branch list, not by path
                    // name. For example, the third path reads the third branch whatever its path
                    // is.
                    foreach (var item in mapTree.Branches[panoIndex])
                    {
                        // Null items are dropped without a warning. In the map this shortens the
                        // pixel list, which the page only reports as a dimension mismatch in its
                        // error panel.
                        if (item != null)
                            mapData.Add(item.Value);
                    }
                }

                // Extraer planesData del path de rama panoIndex
                if (panoIndex < planesTree.PathCount)
                {
                    foreach (var item in planesTree.Branches[panoIndex])
                    {
                        if (item != null)
                            planesData.Add(item.Value);
                    }
                }

                // Extraer distanceData del path de rama panoIndex
                if (panoIndex < distanceTree.PathCount)
                {
                    foreach (var item in distanceTree.Branches[panoIndex])
                    {
                        if (item != null)
                            distanceData.Add(item.Value);
                    }
                }

                // VALIDAR QUE LOS DATOS SEAN CONSISTENTES
                if (mapData.Count > 0 && planesData.Count > 0 && distanceData.Count > 0)
                {
                    // VALIDACIÓN CRÍTICA: Verificar que planesData tenga tríadas completas
                    if (planesData.Count % 3 != 0)
                    {
                        // A count such as 10 leaves one incomplete normal, so the depth data is
                        // dropped but the image itself is still shown.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Panorama {panoIndex}: Planes data must contain triplets (x, y, z). Current count: {planesData.Count}. Skipping depth data.");
                        hasDepthData = false;
                    }
                    else
                    {
                        // For example, 12 numbers in Planes give 4 planes, which then needs
                        // exactly 4 distances.
                        int numPlanesFromPlanesData = planesData.Count / 3;
                        int numPlanesFromDistance = distanceData.Count;

                        // Distances pair with normals by position: distance i belongs to triplet
                        // i, that is to Planes values 3i to 3i + 2.
                        if (numPlanesFromDistance == numPlanesFromPlanesData)
                        {
                            // Validar que mapData no tenga índices fuera de rango
                            int maxIndexInMap = mapData.Count > 0 ? mapData.Max() : 0;
                            // Every map value must be a valid plane number from 0 to numPlanes -
                            // 1. With 4 planes, a map holding only 0 to 3 passes, while a 4 or a
                            // -1 drops the depth data. mapData is never empty at this point, so
                            // the Count checks always pick Max and Min.
                            int minIndexInMap = mapData.Count > 0 ? mapData.Min() : 0;

                            if (minIndexInMap < 0)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"Panorama {panoIndex}: Map contains negative index: {minIndexInMap}. Skipping depth data.");
                                hasDepthData = false;
                            }
                            else if (maxIndexInMap >= numPlanesFromPlanesData)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"Panorama {panoIndex}: Map contains index {maxIndexInMap} but only {numPlanesFromPlanesData} planes defined (0-{numPlanesFromPlanesData - 1}). Skipping depth data.");
                                hasDepthData = false;
                            }
                            else
                            {
                                // This is the only place the flag turns on. If any of the three
                                // lists is empty the outer check is skipped with no warning, so
                                // partial depth inputs quietly show the image alone.
                                hasDepthData = true;
                            }
                        }
                        else
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Panorama {panoIndex}: Mismatch: {numPlanesFromPlanesData} planes but {numPlanesFromDistance} distances. Skipping depth data.");
                            hasDepthData = false;
                        }
                    }
                }

                // Agregar panorama a la lista
                panoramaList.Add(new PanoramaData
                {
                    Path = panoramaPath,
                    MapData = mapData,
                    PlanesData = planesData,
                    DistanceData = distanceData,
                    HasDepthData = hasDepthData
                });
            }

            // Reached when every path pointed to a missing file. Nothing is loaded, and any open
            // window keeps its page.
            if (panoramaList.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "No valid panoramas to display.");
                return;
            }

            // Iniciar con el primer panorama
            currentPanoramaIndex = 0;

            try
            {
                // Closing the window disposes it, so this branch rebuilds the form and browser.
                // The first panorama is then loaded inside InitializeWebView2 once the browser is
                // ready, not here.
                if (viewerForm == null || viewerForm.IsDisposed)
                {
                    CreateViewerForm();
                    viewerForm.Show();
                }
                else
                {
                    // Reuses the existing browser and the already created mapping, loading index 0
                    // straight away before raising the window.
                    LoadCurrentPanorama();
                    viewerForm.BringToFront();
                }
            }
            catch (Exception ex)
            {
                // Only failures raised synchronously land here. Errors from the async WebView2
                // setup and from page loading are reported in their own message boxes.
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"Error initializing 360 viewer: {ex.Message}\n{ex.StackTrace}"
                );
            }
        }

        /// <summary>
        /// Builds the window and its browser control for the current panorama. SolveInstance calls
        /// Show right after, while InitializeWebView2 is still awaiting, so the window is visible
        /// but blank until the first page loads.
        /// </summary>
        private void CreateViewerForm()
        {
            var currentPanorama = panoramaList[currentPanoramaIndex];

            // The title carries a one-based counter: index 0 of 3 panoramas reads [1/3].
            // NavigatePanorama rewrites it after each move.
            viewerForm = new Form
            {
                Text = $"PointCloud | Panorama Viewer [{currentPanoramaIndex + 1}/{panoramaList.Count}]",
                Width = 1200,
                Height = 800,
                StartPosition = FormStartPosition.CenterScreen,
                Icon = Properties.Resources.SDI
            };

            // Docking to fill keeps the canvas the size of the window, and the page's resize
            // handler then updates the camera aspect and renderer size.
            webView = new WebView2 { Dock = DockStyle.Fill };
            viewerForm.Controls.Add(webView);

            // Inicializar WebView2
            string webView2DataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StreetDataInsight",
                "WebView2Data"
            );
            // Browser profile data goes to a fixed folder under LocalApplicationData, so it
            // persists between sessions and windows. The call returns at its first await, before
            // the browser is ready.
            InitializeWebView2(webView2DataFolder);
        }

        /// <summary>
        /// Moves by direction, which is -1 or +1 from the page buttons, and wraps around. With 3
        /// panoramas, Previous from index 0 gives -1, which wraps to 2, and Next from index 2 gives
        /// 3, which wraps to 0.
        /// </summary>
        private void NavigatePanorama(int direction)
        {
            currentPanoramaIndex += direction;

            // Loop navigation
            if (currentPanoramaIndex < 0)
                currentPanoramaIndex = panoramaList.Count - 1;
            else if (currentPanoramaIndex >= panoramaList.Count)
                currentPanoramaIndex = 0;

            // Recargar el panorama directamente (mantiene el mismo HTML)
            LoadCurrentPanorama();

            // Actualizar título de la ventana
            viewerForm.Text = $"PointCloud | Panorama Viewer [{currentPanoramaIndex + 1}/{panoramaList.Count}]";
        }

        /// <summary>
        /// Loads the panorama at currentPanoramaIndex and pushes the counter text into the page.
        /// This script runs right after navigation starts, so it may reach the outgoing page.
        /// OnNavigationCompletedUpdateCounter sets the counter again once the new page has loaded.
        /// </summary>
        private void LoadCurrentPanorama()
        {
            var pano = panoramaList[currentPanoramaIndex];
            LoadPanorama(pano.Path, pano.MapData, pano.PlanesData, pano.DistanceData, pano.HasDepthData);

            // LoadPanorama catches its own errors, so execution reaches this check even when the
            // browser was not ready.
            if (webView != null && webView.CoreWebView2 != null)
            {
                try
                {
                    // The doubled braces become literal braces in the interpolated string. The id
                    // must match the counter element in the generated page, and if the element is
                    // absent the script does nothing.
                    string script = $@"if(document.getElementById('panoramaCounter')){{document.getElementById('panoramaCounter').textContent='{currentPanoramaIndex + 1} / {panoramaList.Count}';}}";
                    // The returned task is not awaited, so the catch below only covers exceptions
                    // raised while starting the script, not errors inside the page.
                    webView.CoreWebView2.ExecuteScriptAsync(script);
                }
                catch { /* silencioso */ }
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot wait for it. The code after each await resumes on
        /// the WinForms thread, and any exception is reported only through the message box at the
        /// end.
        /// </summary>
        private async void InitializeWebView2(string userDataFolder)
        {
            try
            {
                // A null browser folder selects the installed WebView2 runtime. The shared
                // user-data folder keeps cache and localStorage, so the page's saved plane opacity
                // survives between windows and sessions for the same origin.
                var env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: userDataFolder
                );
                // CoreWebView2 can only be used after this completes, so the host mapping and the
                // message handler below must follow it.
                await webView.EnsureCoreWebView2Async(env);

                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "local.panorama",
                    tempFolder,
                    CoreWebView2HostResourceAccessKind.Allow
                );

                // Manejar mensajes del HTML (para botones)
                webView.CoreWebView2.WebMessageReceived += (sender, args) =>
                {
                    try
                    {
                        // WebMessageAsJson holds the posted object as JSON, for example
                        // {"action":"prev"} from the Previous button. A substring search for the
                        // quoted word is therefore enough to pick the direction; any other message
                        // is ignored.
                        string message = args.WebMessageAsJson;

                        // Verificar qué botón se presionó
                        if (message.Contains("\"prev\""))
                        {
                            NavigatePanorama(-1);
                        }
                        else if (message.Contains("\"next\""))
                        {
                            NavigatePanorama(1);
                        }
                    }
                    catch
                    {
                        // Silenciosamente ignorar errores
                    }
                };

                // Cargar panorama actual
                LoadCurrentPanorama();
            }
            catch (Exception ex)
            {
                // A dialog is used instead of a runtime message because this code runs after
                // SolveInstance has already returned.
                MessageBox.Show($"Error initializing WebView2: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}",
                    "Initialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the image under a fresh name, builds the page with this panorama's depth data
        /// embedded as JSON, writes it to a fixed file name and navigates to it. Each call
        /// overwrites panorama_viewer.html, so only the latest panorama's page exists on disk.
        /// </summary>
        private void LoadPanorama(string panoramaPath, List<int> mapData,
            List<double> planesData, List<double> distanceData, bool hasDepthData)
        {
            try
            {
                // Eight hex digits of a new GUID give each copy its own name, for example
                // panorama_1a2b3c4d.jpg, so consecutive loads get distinct URLs. The original
                // extension is kept.
                string fileName = $"panorama_{Guid.NewGuid().ToString("N").Substring(0, 8)}{Path.GetExtension(panoramaPath)}";
                string destPath = Path.Combine(tempFolder, fileName);

                File.Copy(panoramaPath, destPath, true);

                // The literal null is placed into the page as the DEPTH_DATA constant when there
                // is no usable depth data. The page then skips all plane work, hover feedback and
                // the plane panels.
                string depthDataJson = "null";
                if (hasDepthData)
                {
                    try
                    {
                        // The anonymous object serializes to
                        // {"map":[...],"planes":[...],"distance":[...]}, which are the property
                        // names the page script checks before using the data.
                        var extractedData = new
                        {
                            map = mapData,
                            planes = planesData,
                            distance = distanceData
                        };
                        depthDataJson = JsonConvert.SerializeObject(extractedData);
                    }
                    catch (Exception ex)
                    {
                        // This can run from a page button click, long after the solve, so a dialog
                        // is used rather than a runtime message.
                        MessageBox.Show($"Error serializing depth data: {ex.Message}",
                            "Serialization Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        depthDataJson = "null";
                        // Turning the flag off also makes the generated page hide its Controls and
                        // Debug Info panels and skip depth loading.
                        hasDepthData = false;
                    }
                }

                // The page built here lets a drag turn the camera 0.002 radians per pixel, with
                // pitch clamped to ±π/2.2. Each frame the view eases 10% toward its target, and
                // after release it keeps spinning, with velocity multiplied by 0.85 per frame
                // until below 0.0001. The wheel changes the field of view by 1 degree per notch,
                // between 30 and 160.
                string html = GenerateViewerHTML(fileName, depthDataJson, hasDepthData);
                // Fixed name, which must match the path in the Navigate address below.
                string htmlPath = Path.Combine(tempFolder, "panorama_viewer.html");
                File.WriteAllText(htmlPath, html);

                // This only starts navigation. The page loads asynchronously, and its window load
                // handler then runs init360Viewer.
                webView.CoreWebView2.Navigate("https://local.panorama/panorama_viewer.html");
                // The handler is attached after each Navigate call and detaches itself, so it
                // reacts to one completed navigation per load.
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompletedUpdateCounter;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading panorama: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}",
                    "Loading Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets the counter once the new page has loaded, then unsubscribes so repeated loads do
        /// not pile up handlers. After a failed navigation it only unsubscribes.
        /// </summary>
        private void OnNavigationCompletedUpdateCounter(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                try
                {
                    // The same script as in LoadCurrentPanorama. It is repeated here because this
                    // is the first point at which the new page's counter element is sure to exist.
                    string script = $@"if(document.getElementById('panoramaCounter')){{document.getElementById('panoramaCounter').textContent='{currentPanoramaIndex + 1} / {panoramaList.Count}';}}";
                    webView.CoreWebView2.ExecuteScriptAsync(script);
                }
                catch { }
            }

            // Desuscribirse después de ejecutar
            webView.CoreWebView2.NavigationCompleted -= OnNavigationCompletedUpdateCounter;
        }
        /// <summary>
        /// Builds the whole viewer page as one string: styles, panels and a script that draws the
        /// image on the inside of a 500-unit sphere, with Three.js r128 loaded from cdnjs. It bakes
        /// in C# values: the depth JSON, the depth flag, the image file name and the counter. The
        /// panel display styles depend on hasDepthData and on whether panoramaList holds more than
        /// one entry.
        /// </summary>
        private string GenerateViewerHTML(string imageFileName, string depthDataJson, bool hasDepthData)
        {
            // The JSON is inserted as a JavaScript literal, not inside quotes, so it is already
            // valid script. This step only strips carriage returns and newlines and escapes single
            // quotes.
            string escapedDepthDataJson = depthDataJson
                .Replace("'", "\\'")
                .Replace("\r", "")
                .Replace("\n", "");

            // Every literal brace in the styles and script is doubled, and double quotes are
            // doubled too, because this is an interpolated verbatim string. In the script, pixel
            // (x, y) looks along theta = (H - y - 0.5) / H · π and phi = (W - x - 0.5) / W · 2π +
            // π/2, and its depth is |d / (v · n)| for its plane. Plane 0 and out-of-range indices
            // give NaN. The texture uses repeat.x = -1 with offset 1, so the image is mirrored
            // horizontally when seen from inside the sphere.
            string htmlTemplate = $@"
<!DOCTYPE html>
<html lang='en'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>360° Panorama Viewer</title>
<style>
    * {{
        margin: 0;
        padding: 0;
        box-sizing: border-box;
    }}
    
    body {{
        font-family: Arial, sans-serif;
        overflow: hidden;
        background: #000;
    }}
    
    #viewer-canvas {{
        display: block;
        width: 100vw;
        height: 100vh;
        cursor: grab;
    }}
    
    #viewer-canvas:active {{
        cursor: grabbing;
    }}
    
    .controls {{
        position: absolute;
        top: 20px;
        left: 20px;
        background: rgba(0, 0, 0, 0.8);
        padding: 15px;
        color: white;
        max-width: 300px;
        display: {(hasDepthData ? "block" : "none")};
    }}
    .nav-controls {{
        position: absolute;
        top: auto;
        bottom: 20px;
        right: 20px;
        background: rgba(0, 0, 0, 0.8);
        padding: 15px;
        color: white;
        display: {(panoramaList.Count > 1 ? "block" : "none")};
    }}

   
    .nav-controls h3 {{
        font-size: 16px;
        margin-bottom: 10px;
    }}
    
    .nav-button {{
        background: rgba(255, 255, 255, 0.2);
        border: 1px solid rgba(255, 255, 255, 0.5);
        color: white;
        padding: 8px 16px;
        margin: 5px;
        cursor: pointer;
        font-size: 14px;
    }}
    
    .nav-button:hover {{
        background: rgba(255, 255, 255, 0.3);
    }}
    
    #panoramaCounter {{
        text-align: center;
        margin: 10px 0;
        font-size: 14px;
    }}    

    .controls h3,
    .control-group {{
        margin-bottom: 10px;
    }}

    .controls h3 {{
        font-size: 16px;
    }}

    .control-group label {{
        display: block;
        margin-bottom: 5px;
        font-size: 13px;
    }}
    
    .control-group input[type='range'] {{
        width: 100%;
    }}
    
    #debugInfo {{
        position: absolute;
        inset: 20px 20px auto auto;
        background: rgba(0, 0, 0, 0.8);
        padding: 10px;
        color: white;
        font-family: monospace;
        font-size: 11px;
        max-width: 250px;
        display: {(hasDepthData ? "block" : "none")};
    }}
    
    #debugInfo h4 {{
        margin-bottom: 8px;
        font-size: 13px;
    }}
    
    #debugInfo div {{
        margin-bottom: 3px;
    }}
    
    .value-display {{
        color: #ccc;
        font-weight: bold;
    }}
    
    #errorLog {{
        position: absolute;
        bottom: 20px;
        left: 20px;
        background: rgba(255, 0, 0, 0.8);
        padding: 10px;
        color: white;
        font-family: monospace;
        font-size: 11px;
        max-width: 400px;
        max-height: 200px;
        overflow-y: auto;
        display: none;
    }}
</style>
</head>
<body>
    <canvas id='viewer-canvas'></canvas>
    
    <div class='controls'>
        <h3>Controls</h3>
        
        <div class='control-group'>
            <label>Plane Opacity: <span id='opacityValue' class='value-display'>0%</span></label>
            <input type='range' id='planeOpacity' min='0' max='100' value='{{localStorage.getItem(""planeOpacity"") || ""0""}}'>
        </div>
    </div>
    
    <div id='debugInfo'>
        <h4>Debug Info</h4>
        <div>Cursor: <span id='cursorPos'>-</span></div>
        <div>World Pos: <span id='worldPos'>-</span></div>
        <div>Plane: <span id='planeInfo'>-</span></div>
        <div>Rectangle: <span id='rectangleInfo'>-</span></div>
    </div>
    <div class='nav-controls'>
        <h3>Navigation</h3>
        <div id='panoramaCounter'>{currentPanoramaIndex + 1} / {panoramaList.Count}</div>
        <div style='text-align: center;'>
            <button class='nav-button'
                onclick='window.chrome.webview.postMessage({{action:""prev""}})'>
                ◄ Previous
            </button>
            <button class='nav-button'
                onclick='window.chrome.webview.postMessage({{action:""next""}})'>
                Next ►
            </button>
        </div>
    </div>
    <div id='errorLog'></div>
    
    <script src='https://cdnjs.cloudflare.com/ajax/libs/three.js/r128/three.min.js'></script>
    
    <script>
        // Manejo global de errores
        window.onerror = function(msg, url, lineNo, columnNo, error) {{
            console.error('Global error:', msg, 'at', lineNo + ':' + columnNo);
            logError('ERROR: ' + msg + ' at line ' + lineNo);
            return false;
        }};
        
        function logError(message) {{
            console.error(message);
            const errorLog = document.getElementById('errorLog');
            errorLog.style.display = 'block';
            errorLog.innerHTML += '<div>' + message + '</div>';
        }}
        
        // ========== DATOS DEL DEPTHMAP DESDE C# ==========
        const DEPTH_DATA = {escapedDepthDataJson};
        const HAS_DEPTH_DATA = {hasDepthData.ToString().ToLower()};
        const IMAGE_PATH = '{imageFileName}';
        
        // Variables globales
        let scene, camera, renderer, sphere;
        let depthMapData = null;
        let depthMapWidth = 512;
        let depthMapHeight = 256;
        let rectangleHelper = null;
        let raycaster, mouse;
        let panoramaTexture = null;
        let material = null;
        let currentOpacity = parseInt(localStorage.getItem('planeOpacity') || '0');


        // Datos del depthmap
        let planeIndices = null;
        let planes = null;
        
        // Visualización de planos
        let planeVisualizationMeshes = [];
        
        // Controles
        let isMouseDown = false;
        let lastMouseX = 0, lastMouseY = 0;
        let targetRotationX = 0, targetRotationY = -Math.PI / 2;  // -90 grados para centrar
        let currentRotationX = 0, currentRotationY = -Math.PI / 2;  // -90 grados para centrar
        let velocityX = 0, velocityY = 0;
        let mouseDownX = 0, mouseDownY = 0;
        let hasDragged = false;

        // Estado de la cámara
        let cameraMode = 'panorama';
        let lastClickInfo = null;

        // Configuración
        const config = {{
            sensitivity: 0.002,
            friction: 0.85,
            maxVerticalAngle: Math.PI / 2.2,
            minVerticalAngle: -Math.PI / 2.2,
            zoomSpeed: 0.1,
            minFov: 30,
            maxFov: 160,
            inertia: true,
            rectangleSize: 50
        }};

        // ========== CARGAR DATOS DESDE C# ==========
        
        function loadDepthDataFromCSharp() {{
            if (!HAS_DEPTH_DATA || !DEPTH_DATA) {{
                console.log('No depth data available');
                return;
            }}
            
            try {{
                console.log('Loading depth data from C#...');
                
                // Validar estructura
                if (!DEPTH_DATA.map || !DEPTH_DATA.planes || !DEPTH_DATA.distance) {{
                    throw new Error('Invalid depth data structure');
                }}
                
                if (DEPTH_DATA.map.length === 0) {{
                    throw new Error('Map data is empty');
                }}
                
                if (DEPTH_DATA.planes.length === 0) {{
                    throw new Error('Planes data is empty');
                }}
                
                if (DEPTH_DATA.distance.length === 0) {{
                    throw new Error('Distance data is empty');
                }}
                
                // Calcular dimensiones del map
                const totalPixels = DEPTH_DATA.map.length;
                depthMapWidth = Math.round(Math.sqrt(totalPixels * 2));
                depthMapHeight = Math.round(depthMapWidth / 2);
                
                console.log('Dimensions detected: ' + depthMapWidth + 'x' + depthMapHeight + ' = ' + (depthMapWidth * depthMapHeight) + ' pixels');
                console.log('Total pixels in map: ' + totalPixels);
                
                // Validar que las dimensiones sean correctas
                if (depthMapWidth * depthMapHeight !== totalPixels) {{
                    logError('WARNING: Map dimensions mismatch. Expected: ' + (depthMapWidth * depthMapHeight) + ', Got: ' + totalPixels);
                }}
                
                // Convertir map array a Uint8Array con validación
                planeIndices = new Uint8Array(totalPixels);
                for (let i = 0; i < totalPixels; i++) {{
                    if (i >= DEPTH_DATA.map.length) {{
                        logError('ERROR: Index ' + i + ' out of bounds for map array (length: ' + DEPTH_DATA.map.length + ')');
                        break;
                    }}
                    planeIndices[i] = DEPTH_DATA.map[i];
                }}
                
                // Reconstruir estructura de planos con validación
                planes = [];
                const numPlanes = DEPTH_DATA.distance.length;
                
                console.log('Processing ' + numPlanes + ' planes...');
                
                for (let i = 0; i < numPlanes; i++) {{
                    const baseIdx = i * 3;
                    
                    if (baseIdx + 2 >= DEPTH_DATA.planes.length) {{
                        logError('ERROR: Plane ' + i + ' incomplete. Need indices ' + baseIdx + '-' + (baseIdx + 2) + ', but planes array length is ' + DEPTH_DATA.planes.length);
                        break;
                    }}
                    
                    const planeNormals = [
                        DEPTH_DATA.planes[baseIdx],
                        DEPTH_DATA.planes[baseIdx + 1],
                        DEPTH_DATA.planes[baseIdx + 2]
                    ];
                    
                    planes.push({{
                        n: planeNormals,
                        d: DEPTH_DATA.distance[i]
                    }});
                }}
                
                console.log('Successfully loaded ' + planes.length + ' planes from C#');
                
                // Computar depth map
                depthMapData = computeDepthMapFromData();
                
                // Crear visualización
                createPlaneVisualization();
                
            }} catch (error) {{
                logError('CRITICAL ERROR loading depth data: ' + error.message);
                console.error('Full error:', error);
            }}
        }}

        function computeDepthMapFromData() {{
            try {{
                console.log('Computing depth map...');
                
                const depthMap = new Float32Array(depthMapWidth * depthMapHeight);
                
                const sinTheta = new Float32Array(depthMapHeight);
                const cosTheta = new Float32Array(depthMapHeight);
                for (let y = 0; y < depthMapHeight; y++) {{
                    const angle = (depthMapHeight - y - 0.5) / depthMapHeight * Math.PI;
                    sinTheta[y] = Math.sin(angle);
                    cosTheta[y] = Math.cos(angle);
                }}
                
                const sinPhi = new Float32Array(depthMapWidth);
                const cosPhi = new Float32Array(depthMapWidth);
                for (let x = 0; x < depthMapWidth; x++) {{
                    const angle = (depthMapWidth - x - 0.5) / depthMapWidth * 2 * Math.PI + Math.PI / 2;
                    sinPhi[x] = Math.sin(angle);
                    cosPhi[x] = Math.cos(angle);
                }}
                
                for (let y = 0; y < depthMapHeight; y++) {{
                    for (let x = 0; x < depthMapWidth; x++) {{
                        const pixelIdx = y * depthMapWidth + x;
                        
                        if (pixelIdx >= planeIndices.length) {{
                            logError('ERROR: Pixel index ' + pixelIdx + ' out of bounds (planeIndices length: ' + planeIndices.length + ')');
                            depthMap[pixelIdx] = NaN;
                            continue;
                        }}
                        
                        const idx = planeIndices[pixelIdx];
                        
                        if (idx > 0 && idx < planes.length) {{
                            const plane = planes[idx];
                            const v = [
                                sinTheta[y] * cosPhi[x],
                                sinTheta[y] * sinPhi[x],
                                cosTheta[y]
                            ];
                            
                            const denom = v[0] * plane.n[0] + v[1] * plane.n[1] + v[2] * plane.n[2];
                            const t = Math.abs(plane.d / denom);
                            
                            const flippedX = depthMapWidth - x - 1;
                            if (pixelIdx < depthMap.length && flippedX >= 0 && flippedX < depthMapWidth) {{
                                depthMap[y * depthMapWidth + flippedX] = t;
                            }}
                        }} else {{
                            const flippedX = depthMapWidth - x - 1;
                            if (pixelIdx < depthMap.length && flippedX >= 0 && flippedX < depthMapWidth) {{
                                depthMap[y * depthMapWidth + flippedX] = NaN;
                            }}
                        }}
                    }}
                }}
                
                console.log('Depth map computed successfully');
                return depthMap;
                
            }} catch (error) {{
                logError('ERROR in computeDepthMapFromData: ' + error.message);
                return new Float32Array(depthMapWidth * depthMapHeight);
            }}
        }}

        function init360Viewer() {{
            try {{
                const canvas = document.getElementById('viewer-canvas');
                
                scene = new THREE.Scene();
                camera = new THREE.PerspectiveCamera(75, window.innerWidth / window.innerHeight, 0.1, 1000);
                camera.position.z = 0.1;
                
                renderer = new THREE.WebGLRenderer({{ 
                    canvas: canvas,
                    antialias: true 
                }});
                renderer.setSize(window.innerWidth, window.innerHeight);
                renderer.setPixelRatio(window.devicePixelRatio);
                
                raycaster = new THREE.Raycaster();
                mouse = new THREE.Vector2();
                
                createSphere();
                
                if (HAS_DEPTH_DATA) {{
                    loadDepthDataFromCSharp();
                }}
                
                setupControls(canvas);
                renderer.domElement.addEventListener('click', onCanvasClick);
                
                window.addEventListener('resize', onWindowResize);
                
                if (HAS_DEPTH_DATA) {{
                    const opacitySlider = document.getElementById('planeOpacity');
                    if (opacitySlider) {{
                        opacitySlider.addEventListener('input', updatePlaneOpacity);
                        // Restaurar opacidad guardada
                        opacitySlider.value = currentOpacity;
                        document.getElementById('opacityValue').textContent = currentOpacity + '%';
                        // Aplicar opacidad inicial si no es cero
                        if (currentOpacity > 0) {{
                            planeVisualizationMeshes.forEach(function(mesh) {{
                                mesh.visible = true;
                                mesh.material.opacity = currentOpacity / 100;
                            }});
                        }}
                    }}
                }}

                animate();
                
            }} catch (error) {{
                logError('CRITICAL ERROR in init360Viewer: ' + error.message);
            }}
        }}
        
        function createSphere() {{
            const textureLoader = new THREE.TextureLoader();
            
            // Cargar imagen usando el host virtual mapeado
            panoramaTexture = textureLoader.load(
                'https://local.panorama/' + IMAGE_PATH,
                function(texture) {{
                    texture.wrapS = THREE.RepeatWrapping;
                    texture.wrapT = THREE.ClampToEdgeWrapping;
                    texture.repeat.x = -1;
                    texture.offset.x = 1;
                    texture.minFilter = THREE.LinearFilter;
                    texture.magFilter = THREE.LinearFilter;
                    console.log('Panorama texture loaded successfully');
                }},
                function(progress) {{
                    console.log('Loading: ' + (progress.loaded / progress.total * 100).toFixed(0) + '%');
                }},
                function(err) {{
                    console.error('Error loading panorama texture:', err);
                    logError('Error loading panorama texture. Please check the file path and format.');

                }}
            );
            
            material = new THREE.MeshBasicMaterial({{
                map: panoramaTexture,
                side: THREE.BackSide
            }});
            
            const geometry = new THREE.SphereGeometry(500, 128, 64);
            sphere = new THREE.Mesh(geometry, material);
            scene.add(sphere);
        }}
        
        function updatePlaneOpacity(event) {{
            try {{
                const opacity = parseInt(event.target.value) / 100;
                const opacityValue = parseInt(event.target.value);
                
                // Guardar valor actual para persistir entre cambios
                currentOpacity = opacityValue;
                localStorage.setItem('planeOpacity', opacityValue.toString());

                document.getElementById('opacityValue').textContent = opacityValue + '%';
                
                planeVisualizationMeshes.forEach(function(mesh) {{
                    mesh.visible = opacity > 0;
                    mesh.material.opacity = opacity;
                }});
            }} catch (error) {{
                logError('ERROR in updatePlaneOpacity: ' + error.message);
            }}
        }}

        function setupControls(canvas) {{
            canvas.addEventListener('mousedown', function(e) {{
                isMouseDown = true;
                lastMouseX = e.clientX;
                lastMouseY = e.clientY;
                mouseDownX = e.clientX;
                mouseDownY = e.clientY;
                hasDragged = false;
                velocityX = 0;
                velocityY = 0;
            }});
            
            canvas.addEventListener('mousemove', function(e) {{
                if (HAS_DEPTH_DATA) {{
                    try {{
                        updateCursor(e);
                    }} catch (error) {{
                        // Silenciar errores de cursor para no saturar el log
                    }}
                }}
                
                if (!isMouseDown) return;
                
                const deltaX = e.clientX - lastMouseX;
                const deltaY = e.clientY - lastMouseY;
                
                const totalDeltaX = Math.abs(e.clientX - mouseDownX);
                const totalDeltaY = Math.abs(e.clientY - mouseDownY);
                
                if (totalDeltaX > 5 || totalDeltaY > 5) {{
                    hasDragged = true;
                }}
                
                if (cameraMode === 'panorama') {{
                    targetRotationY += deltaX * config.sensitivity;
                    targetRotationX += deltaY * config.sensitivity;
                    
                    targetRotationX = Math.max(config.minVerticalAngle, 
                                               Math.min(config.maxVerticalAngle, targetRotationX));
                    
                    velocityX = deltaY * config.sensitivity;
                    velocityY = deltaX * config.sensitivity;
                }}
                
                lastMouseX = e.clientX;
                lastMouseY = e.clientY;
            }});
            
            canvas.addEventListener('mouseup', function() {{
                isMouseDown = false;
            }});
            
            canvas.addEventListener('mouseleave', function() {{
                isMouseDown = false;
            }});
            
            canvas.addEventListener('wheel', function(e) {{
                e.preventDefault();
                
                const zoomDirection = e.deltaY > 0 ? 1 : -1;
                const newFov = camera.fov + zoomDirection * config.zoomSpeed * 10;
                
                camera.fov = Math.max(config.minFov, Math.min(config.maxFov, newFov));
                camera.updateProjectionMatrix();
            }});
        }}
        
        function onWindowResize() {{
            camera.aspect = window.innerWidth / window.innerHeight;
            camera.updateProjectionMatrix();
            renderer.setSize(window.innerWidth, window.innerHeight);
        }}
        
        function animate(timestamp) {{
            requestAnimationFrame(animate);
            
            if (cameraMode === 'panorama') {{
                if (!isMouseDown && config.inertia) {{
                    velocityX *= config.friction;
                    velocityY *= config.friction;
                    
                    if (Math.abs(velocityX) > 0.0001 || Math.abs(velocityY) > 0.0001) {{
                        targetRotationX += velocityX;
                        targetRotationY += velocityY;
                        
                        targetRotationX = Math.max(config.minVerticalAngle, 
                                                  Math.min(config.maxVerticalAngle, targetRotationX));
                    }}
                }}
                
                currentRotationX += (targetRotationX - currentRotationX) * 0.1;
                currentRotationY += (targetRotationY - currentRotationY) * 0.1;
                
                camera.rotation.order = 'YXZ';
                camera.rotation.y = currentRotationY;
                camera.rotation.x = currentRotationX;
            }}
            
            renderer.render(scene, camera);
        }}

        // ========== VISUALIZACIÓN DE PLANOS (CON VALIDACIONES) ==========
        
        function createPlaneVisualization() {{
            clearPlaneVisualization();
            
            if (!planes || !depthMapData) {{
                console.log('No plane data available for visualization');
                return;
            }}
            
            console.log('Creating visualization of ' + planes.length + ' planes');
            
            for (let planeIdx = 1; planeIdx < planes.length; planeIdx++) {{
                const plane = planes[planeIdx];
                const points = [];
                
                for (let y = 0; y < depthMapHeight; y++) {{
                    for (let x = 0; x < depthMapWidth; x++) {{
                        const index = y * depthMapWidth + x;
                        
                        if (planeIndices[index] === planeIdx) {{
                            const angleTheta = (depthMapHeight - y - 0.5) / depthMapHeight * Math.PI;
                            const anglePhi = (depthMapWidth - x - 0.5) / depthMapWidth * 2 * Math.PI + Math.PI / 2;
                            
                            const sinTheta = Math.sin(angleTheta);
                            const cosTheta = Math.cos(angleTheta);
                            const sinPhi = Math.sin(anglePhi);
                            const cosPhi = Math.cos(anglePhi);
                            
                            const vx = sinTheta * cosPhi;
                            const vy = sinTheta * sinPhi;
                            const vz = cosTheta;
                            
                            const denom = vx * plane.n[0] + vy * plane.n[1] + vz * plane.n[2];
                            
                            if (Math.abs(denom) > 1e-10) {{
                                const t = Math.abs(plane.d / denom);
                                
                                const point = new THREE.Vector3(
                                    -vy * t,
                                    -vz * t,
                                    -vx * t
                                );
                                
                                points.push(point);
                            }}
                        }}
                    }}
                }}
                
                if (points.length > 0) {{
                    const geometry = new THREE.BufferGeometry().setFromPoints(points);
                    
                    const transformedNormal = new THREE.Vector3(
                        -plane.n[1],
                        -plane.n[2],
                        -plane.n[0]
                    );
                    
                    transformedNormal.normalize();
                    
                    const upVector = new THREE.Vector3(0, 1, 0);
                    const dotUp = Math.abs(transformedNormal.dot(upVector));
                    
                    const isFloorOrCeiling = dotUp > 0.7;
                    
                    let color;
                    if (isFloorOrCeiling) {{
                        if (transformedNormal.y > 0) {{
                            color = new THREE.Color(0x4CAF50);
                        }} else {{
                            color = new THREE.Color(0x00BCD4);
                        }}
                    }} else {{
                        color = new THREE.Color(0x2196F3);
                    }}
                    
                    const material = new THREE.PointsMaterial({{
                        color: color,
                        size: 0.3,
                        transparent: true,
                        opacity: 0.8
                    }});
                    
                    const pointCloud = new THREE.Points(geometry, material);
                    pointCloud.visible = false;
                    
                    pointCloud.userData = {{
                        planeIndex: planeIdx,
                        isFloorOrCeiling: isFloorOrCeiling,
                        normalY: transformedNormal.y,
                        dotUp: dotUp,
                        type: isFloorOrCeiling ? (transformedNormal.y > 0 ? 'FLOOR' : 'CEILING') : 'WALL'
                    }};
                    
                    planeVisualizationMeshes.push(pointCloud);
                    scene.add(pointCloud);
                    
                    console.log('Plane ' + planeIdx + ': ' + pointCloud.userData.type + ' (dotUp: ' + dotUp.toFixed(3) + ', normalY: ' + transformedNormal.y.toFixed(3) + ')');
                }}
            }}
            
            console.log('Created ' + planeVisualizationMeshes.length + ' plane meshes');
            
            const floors = planeVisualizationMeshes.filter(function(m) {{ return m.userData.type === 'FLOOR'; }}).length;
            const ceilings = planeVisualizationMeshes.filter(function(m) {{ return m.userData.type === 'CEILING'; }}).length;
            const walls = planeVisualizationMeshes.filter(function(m) {{ return m.userData.type === 'WALL'; }}).length;
            console.log('Classification: ' + floors + ' floors (green), ' + ceilings + ' ceilings (cyan), ' + walls + ' walls (blue)');
        }}
        
        function clearPlaneVisualization() {{
            planeVisualizationMeshes.forEach(function(mesh) {{
                scene.remove(mesh);
                mesh.geometry.dispose();
                mesh.material.dispose();
            }});
            planeVisualizationMeshes = [];
        }}
        
        // ========== FUNCIONES PARA EL RECTÁNGULO ==========
        
        function getDepthAtUV(u, v) {{
            if (!depthMapData) return 0.5;
            
            const x = Math.floor(u * depthMapWidth);
            const y = Math.floor(v * depthMapHeight);
            
            const clampedX = Math.max(0, Math.min(depthMapWidth - 1, x));
            const clampedY = Math.max(0, Math.min(depthMapHeight - 1, y));
            
            const index = clampedY * depthMapWidth + clampedX;
            const depth = depthMapData[index];
            return isNaN(depth) ? 0.5 : depth;
        }}
        
        function getPlaneIndexAtUV(u, v) {{
            if (!planeIndices) return 0;
            
            const x = Math.floor(u * depthMapWidth);
            const y = Math.floor(v * depthMapHeight);
            
            const clampedX = Math.max(0, Math.min(depthMapWidth - 1, x));
            const clampedY = Math.max(0, Math.min(depthMapHeight - 1, y));
            
            return planeIndices[clampedY * depthMapWidth + clampedX];
        }}
        
        function getPlaneData(planeIndex) {{
            if (!planes || planeIndex <= 0 || planeIndex >= planes.length) {{
                return null;
            }}
            
            return planes[planeIndex];
        }}

        function calculateWorldPosition(u, v) {{
            const depth = getDepthAtUV(u, v);
            if (isNaN(depth)) return null;
            
            const planeIndex = getPlaneIndexAtUV(u, v);
            const plane = getPlaneData(planeIndex);
            
            const angleTheta = (depthMapHeight - v * depthMapHeight - 0.5) / depthMapHeight * Math.PI;
            const anglePhi = (depthMapWidth - u * depthMapWidth - 0.5) / depthMapWidth * 2 * Math.PI + Math.PI / 2;
            
            const sinTheta = Math.sin(angleTheta);
            const cosTheta = Math.cos(angleTheta);
            const sinPhi = Math.sin(anglePhi);
            const cosPhi = Math.cos(anglePhi);
            
            const vx = sinTheta * cosPhi;
            const vy = sinTheta * sinPhi;
            const vz = cosTheta;
            
            if (plane && plane.n) {{
                const denom = vx * plane.n[0] + vy * plane.n[1] + vz * plane.n[2];
                if (Math.abs(denom) > 1e-10) {{
                    const t = Math.abs(plane.d / denom);
                    
                    const point = new THREE.Vector3(
                        -vy * t,
                        -vz * t,
                        -vx * t
                    );
                    
                    return point;
                }}
            }}
            
            const point = new THREE.Vector3(
                -vy * depth,
                -vz * depth,
                -vx * depth
            );
            
            return point;
        }}
        
        function calculateSurfaceNormal(u, v) {{
            const planeIndex = getPlaneIndexAtUV(u, v);
            const plane = getPlaneData(planeIndex);
            
            if (plane && plane.n) {{
                const transformedNormal = new THREE.Vector3(
                    -plane.n[1],
                    -plane.n[2],
                    -plane.n[0]
                );
                
                transformedNormal.normalize();
                
                return transformedNormal;
            }}
            
            const offset = 2.0 / depthMapWidth;
            
            const depthCenter = getDepthAtUV(u, v);
            const depthRight = getDepthAtUV(u + offset, v);
            const depthLeft = getDepthAtUV(u - offset, v);
            const depthUp = getDepthAtUV(u, v - offset);
            const depthDown = getDepthAtUV(u, v + offset);
            
            if (isNaN(depthCenter) || isNaN(depthRight) || isNaN(depthLeft) || isNaN(depthUp) || isNaN(depthDown)) {{
                return new THREE.Vector3(0, 1, 0);
            }}
            
            function uvToPos(u, v, depth) {{
                const angleTheta = (depthMapHeight - v * depthMapHeight - 0.5) / depthMapHeight * Math.PI;
                const anglePhi = (depthMapWidth - u * depthMapWidth - 0.5) / depthMapWidth * 2 * Math.PI + Math.PI / 2;
                
                const sinTheta = Math.sin(angleTheta);
                const cosTheta = Math.cos(angleTheta);
                const sinPhi = Math.sin(anglePhi);
                const cosPhi = Math.cos(anglePhi);
                
                const vx = sinTheta * cosPhi;
                const vy = sinTheta * sinPhi;
                const vz = cosTheta;
                
                return new THREE.Vector3(
                    -vy * depth,
                    -vz * depth,
                    -vx * depth
                );
            }}
            
            const posCenter = uvToPos(u, v, depthCenter);
            const posRight = uvToPos(u + offset, v, depthRight);
            const posLeft = uvToPos(u - offset, v, depthLeft);
            const posUp = uvToPos(u, v - offset, depthUp);
            const posDown = uvToPos(u, v + offset, depthDown);
            
            const tangentU = new THREE.Vector3().subVectors(posRight, posLeft);
            const tangentV = new THREE.Vector3().subVectors(posDown, posUp);
            
            const normal = new THREE.Vector3().crossVectors(tangentU, tangentV).normalize();
            
            if (normal.dot(posCenter) > 0) {{
                normal.negate();
            }}
            
            return normal;
        }}

        function sphericalToUV(direction) {{
            const dir = direction.clone().normalize();
            
            const phi = Math.acos(Math.max(-1, Math.min(1, dir.y)));
            const theta = Math.atan2(dir.z, dir.x);
            
            let u = 0.5 + theta / (2 * Math.PI);
            let v = phi / Math.PI;
            
            while (u < 0) u += 1;
            while (u > 1) u -= 1;
            
            v = Math.max(0, Math.min(1, v));
            
            return {{ u: u, v: v }};
        }}

        function createRectangleAtPosition(intersectionPoint, surfaceNormal, uv, worldPosition) {{
            if (rectangleHelper) {{
                scene.remove(rectangleHelper);
                rectangleHelper = null;
            }}
            
            const sphereRadius = 500;
            const position = intersectionPoint.clone().normalize().multiplyScalar(sphereRadius * 0.998);
            
            const realDistance = worldPosition.length();
            const referenceDistance = 5.0;
            const distanceScale = referenceDistance / Math.max(realDistance, 1.0);
            const baseScale = config.rectangleSize * distanceScale;
            
            const geometry = new THREE.PlaneGeometry(baseScale, baseScale);
            
            const material = new THREE.MeshBasicMaterial({{
                color: 0xffffff,
                transparent: true,
                opacity: 0.8,
                side: THREE.DoubleSide,
                wireframe: false,
                depthTest: false,
                depthWrite: false
            }});
            
            rectangleHelper = new THREE.Mesh(geometry, material);
            rectangleHelper.position.copy(position);
            rectangleHelper.renderOrder = 999;  // Renderizar siempre encima
            
            const normal = surfaceNormal.clone().normalize();
            
            const worldUp = new THREE.Vector3(0, 1, 0);
            
            const dotUp = Math.abs(normal.dot(worldUp));
            const isFloorOrCeiling = dotUp > 0.7;
            
            let right, up;
            
            if (isFloorOrCeiling) {{
                const north = new THREE.Vector3(0, 0, 1);
                const projNorth = north.clone().sub(
                    normal.clone().multiplyScalar(north.dot(normal))
                );
                
                if (projNorth.lengthSq() > 0.001) {{
                    up = projNorth.normalize();
                }} else {{
                    const east = new THREE.Vector3(1, 0, 0);
                    up = east.clone().sub(
                        normal.clone().multiplyScalar(east.dot(normal))
                    ).normalize();
                }}
                
                right = new THREE.Vector3().crossVectors(up, normal).normalize();
                
            }} else {{
                const projUp = worldUp.clone().sub(
                    normal.clone().multiplyScalar(worldUp.dot(normal))
                );
                
                if (projUp.lengthSq() > 0.001) {{
                    up = projUp.normalize();
                }} else {{
                    const forward = new THREE.Vector3(0, 0, 1);
                    up = forward.clone().sub(
                        normal.clone().multiplyScalar(forward.dot(normal))
                    ).normalize();
                }}
                
                right = new THREE.Vector3().crossVectors(up, normal).normalize();
            }}
            
            const rotationMatrix = new THREE.Matrix4();
            rotationMatrix.makeBasis(right, up, normal);
            
            rectangleHelper.setRotationFromMatrix(rotationMatrix);
            
            const cameraDirection = new THREE.Vector3(0, 0, -1).applyQuaternion(camera.quaternion);
            const viewAngle = Math.acos(Math.max(-1, Math.min(1, -normal.dot(cameraDirection))));
            const viewAngleDeg = THREE.MathUtils.radToDeg(viewAngle);
            
            let perspectiveScaleY = 1.0;
            
            if (viewAngleDeg > 30) {{
                const factor = (viewAngleDeg - 30) / 60;
                perspectiveScaleY = 1.0 + factor * factor * 3;
            }}
            
            rectangleHelper.scale.set(1, perspectiveScaleY, 1);
            
            const isFloor = isFloorOrCeiling;
            
            const edges = new THREE.EdgesGeometry(geometry);
            const lineColor = isFloor ? 0x4CAF50 : 0x2196F3;
            const lineMaterial = new THREE.LineBasicMaterial({{ 
                color: lineColor,
                linewidth: 3,
                depthTest: false,
                depthWrite: false
            }});

            const wireframe = new THREE.LineSegments(edges, lineMaterial);
            rectangleHelper.add(wireframe);
            
            scene.add(rectangleHelper);
            
            return {{
                position: position,
                isFloor: isFloor,
                normal: surfaceNormal,
                dotUp: dotUp,
                uv: uv,
                visualAngle: viewAngleDeg,
                realDistance: realDistance,
                perspectiveScaleY: perspectiveScaleY
            }};
        }}

        function updateCursor(event) {{
            if (isMouseDown) return;
            
            const rect = renderer.domElement.getBoundingClientRect();
            mouse.x = ((event.clientX - rect.left) / rect.width) * 2 - 1;
            mouse.y = -((event.clientY - rect.top) / rect.height) * 2 + 1;
            
            raycaster.setFromCamera(mouse, camera);
            const intersects = raycaster.intersectObject(sphere);
            
            if (intersects.length > 0) {{
                const intersection = intersects[0];
                const point = intersection.point.clone();
                
                const uv = sphericalToUV(point);
                const planeIndex = getPlaneIndexAtUV(uv.u, uv.v);
                
                if (planeIndex === 0 || !planes || planeIndex >= planes.length) {{
                    if (rectangleHelper) {{
                        scene.remove(rectangleHelper);
                        rectangleHelper = null;
                    }}
                    updateDebugInfo(event.clientX, event.clientY, null, null, null, null, uv);
                    lastClickInfo = null;
                    return;
                }}
                
                const plane = planes[planeIndex];
                const worldPosition = calculateWorldPosition(uv.u, uv.v);
                
                if (!worldPosition) {{
                    if (rectangleHelper) {{
                        scene.remove(rectangleHelper);
                        rectangleHelper = null;
                    }}
                    updateDebugInfo(event.clientX, event.clientY, null, null, plane, null, uv);
                    lastClickInfo = null;
                    return;
                }}
                
                const surfaceNormal = calculateSurfaceNormal(uv.u, uv.v);
                const rectangleInfo = createRectangleAtPosition(point, surfaceNormal, uv, worldPosition);
                
                lastClickInfo = {{
                    worldPosition: worldPosition,
                    surfaceNormal: surfaceNormal,
                    rectangleInfo: rectangleInfo
                }};
                
                updateDebugInfo(event.clientX, event.clientY, worldPosition, surfaceNormal, plane, rectangleInfo, uv);
            }} else {{
                if (rectangleHelper) {{
                    scene.remove(rectangleHelper);
                    rectangleHelper = null;
                }}
                lastClickInfo = null;
            }}
        }}

        function updateDebugInfo(mouseX, mouseY, worldPos, normal, plane, rectangleInfo, uv) {{
            document.getElementById('cursorPos').textContent = mouseX + ', ' + mouseY;
            
            if (worldPos) {{
                const distance = worldPos.length();
                document.getElementById('worldPos').textContent = 
                    'X:' + worldPos.x.toFixed(2) + ', Y:' + worldPos.y.toFixed(2) + ', Z:' + worldPos.z.toFixed(2) + ' (' + distance.toFixed(2) + 'm)';
            }} else {{
                document.getElementById('worldPos').textContent = '-';
            }}
            
            if (plane && normal) {{
                document.getElementById('planeInfo').textContent = 
                    'N:[' + normal.x.toFixed(3) + ', ' + normal.y.toFixed(3) + ', ' + normal.z.toFixed(3) + ']';
            }} else if (plane) {{
                document.getElementById('planeInfo').textContent = 
                    'N:[' + plane.n[0].toFixed(3) + ', ' + plane.n[1].toFixed(3) + ', ' + plane.n[2].toFixed(3) + ']';
            }} else {{
                document.getElementById('planeInfo').textContent = 'No plane';
            }}
            
            if (rectangleInfo && normal) {{
                const surfaceType = rectangleInfo.isFloor ? 'FLOOR' : 'WALL';
                const distInfo = rectangleInfo.realDistance.toFixed(1) + 'm';
                
                const angleInfo = rectangleInfo.visualAngle.toFixed(1) + '°';
                const scaleInfo = rectangleInfo.perspectiveScaleY > 1.2 ? ' x' + rectangleInfo.perspectiveScaleY.toFixed(2) : '';
                
                const clickHint = ' [Click to align]';

                document.getElementById('rectangleInfo').textContent = 
                    surfaceType + ' | ' + distInfo + ' | ' + angleInfo + scaleInfo + clickHint;
            }} else {{
                document.getElementById('rectangleInfo').textContent = 'Outside plane';
            }}
        }}

        function moveCameraToSurface(worldPos, normal) {{
            if (!worldPos || !normal) return;
            
            camera.position.set(0, 0, 0);
            
            const lookAtPoint = normal.clone().negate().multiplyScalar(100);
            
            const worldUp = new THREE.Vector3(0, 1, 0);
            const dotUp = Math.abs(normal.dot(worldUp));
            const isFloorOrCeiling = dotUp > 0.7;
            
            if (isFloorOrCeiling) {{
                camera.up.set(0, 0, 1);
            }} else {{
                camera.up.set(0, 1, 0);
            }}
            
            camera.lookAt(lookAtPoint);
            
            const euler = new THREE.Euler().setFromQuaternion(camera.quaternion, 'YXZ');
            targetRotationY = euler.y;
            targetRotationX = euler.x;
            currentRotationY = euler.y;
            currentRotationX = euler.x;
            
            camera.up.set(0, 1, 0);
            
            camera.rotation.order = 'YXZ';
            camera.rotation.y = currentRotationY;
            camera.rotation.x = currentRotationX;
            camera.rotation.z = 0;
            
            cameraMode = 'panorama';
            
            console.log('Camera oriented PARALLEL to surface:');
            console.log('  Position: (0, 0, 0)');
            console.log('  Direction: (' + lookAtPoint.x.toFixed(2) + ', ' + lookAtPoint.y.toFixed(2) + ', ' + lookAtPoint.z.toFixed(2) + ')');
            console.log('  Surface normal: (' + normal.x.toFixed(3) + ', ' + normal.y.toFixed(3) + ', ' + normal.z.toFixed(3) + ')');
            console.log('  Euler angles: Y=' + THREE.MathUtils.radToDeg(currentRotationY).toFixed(1) + '° X=' + THREE.MathUtils.radToDeg(currentRotationX).toFixed(1) + '°');
        }}

        function onCanvasClick(event) {{
            if (hasDragged) {{
                return;
            }}
            
            if (lastClickInfo && lastClickInfo.worldPosition && lastClickInfo.surfaceNormal) {{
                moveCameraToSurface(lastClickInfo.worldPosition, lastClickInfo.surfaceNormal);
            }}
        }}
        
        window.addEventListener('load', init360Viewer);
    </script>
</body>
</html>";

            // The returned page also gathers each plane's pixels into a colored point cloud, which
            // is shown once the opacity slider is above zero. Floor or ceiling planes, whose
            // normal has an absolute dot product with up above 0.7, get their own colors. Hovering
            // places a white square tangent to the plane, with size 50 · 5 / max(distance, 1).
            // Past 30° of view angle it is stretched by 1 + 3f², where f = (angle - 30) / 60, so
            // 60° gives 1.75. A click without a drag over 5 pixels turns the camera toward that
            // surface.
            return htmlTemplate;
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Viewer;

        /// <summary>
        /// Fixed identifier Grasshopper uses to match saved definitions to this component. Changing
        /// it stops existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9C40AE2F-8CF4-4F01-9F11-A7CF1B2B88D6");
        /// <summary>
        /// One panorama that passed SolveInstance: the source path plus its data lists.
        /// HasDepthData is true only when the lists passed every check. The lists are kept even
        /// when the flag is false, but LoadPanorama then embeds no depth data.
        /// </summary>
        private class PanoramaData
        {
            public string Path { get; set; }
            public List<int> MapData { get; set; }
            public List<double> PlanesData { get; set; }
            public List<double> DistanceData { get; set; }
            public bool HasDepthData { get; set; }
        }
    }
}
