/*
 * Builds a geographic bounding square around a "latitude,longitude" point with a radius in metres,
 * and finds the slippy-map tiles (zoom/x/y) that cover it. SolveInstance parses the inputs, turns
 * the radius into degree offsets, and stores the bound, its corners, the tile rectangles and the
 * tile IDs in fields, all in degree space with X as longitude and Y as latitude.
 * RebuildPreviewGeometry then projects those fields into separate preview fields using the
 * projection chosen from the context menu, and DrawViewportWires draws only the preview fields.
 * Changing the projection rebuilds the preview from the stored fields without solving again, and
 * Write/Read save the chosen mode with the document.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Rhino.Geometry;
using StreetDataInsight.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace StreetDataInsight
{
    /// <summary>
    /// A Grasshopper component with three inputs and six outputs, plus a custom viewport preview
    /// that can be drawn in either of two projections.
    /// </summary>
    public class BoundBuilder : GH_Component
    {
        /// <summary>
        /// Write stores the integer value of this enum, and Read checks it again, so the numbers 0
        /// and 1 are part of the saved format.
        /// </summary>
        private enum PreviewProjection
        {
            PlateCarree = 0,
            WebMercator = 1
        }

        // -----------------------------------------------------------------------------------
        // CONSTANTES Y CACHE

        // Constantes matemáticas y físicas
        private const double DEG_TO_RAD = 0.017453292519943295;   // Math.PI/180
        /// <summary>
        /// Used in both directions, radians to degrees and metres to degrees, since an arc of d
        /// metres spans d/R radians.
        /// </summary>
        private const double RAD_TO_DEG = 57.29577951308232;      // 180/Math.PI
        /// <summary>
        /// Not referenced by any of the methods below.
        /// </summary>
        private const double INV_PI = 0.3183098861837907;         // 1/Math.PI
        /// <summary>
        /// The mean Earth radius in metres; all metre-to-degree conversions scale by it.
        /// </summary>
        private const double R_EARTH = 6371000.0;                 // Radio de la Tierra en metros

        // Límites para proyección de Web Mercator
        private const double LAT_MIN = -85.0511;                  // Límite mínimo de latitud para proyección Mercator
        /// <summary>
        /// The standard Web Mercator latitude cutoff: the tile grid is square only between these
        /// limits, and tan/log diverge toward the poles. LatLonToTile rejects latitudes outside
        /// this range, and the Mercator preview clamps to it.
        /// </summary>
        private const double LAT_MAX = 85.0511;                   // Límite máximo de latitud para proyección Mercator

        // Variables para almacenar el bounds generado, se mantienen entre invocaciones
        private Rectangle3d? _bound = null;
        /// <summary>
        /// Result fields hold degree-space geometry from the last solve. They are reset at the
        /// start of every SolveInstance and filled only when a valid bound rectangle is built.
        /// </summary>
        private List<Point3d>? _boundCorners = null;
        /// <summary>
        /// Set from the same list as the Tile ID output, so index i matches _tileIDs[i].
        /// </summary>
        private List<Rectangle3d>? _tileBounds = null;
        private List<string>? _tileIDs = null;
        /// <summary>
        /// The parsed input location as (lon, lat, 0). RebuildPreviewGeometry takes its Y as the
        /// reference latitude.
        /// </summary>
        private Point3d? _locationPoint = null;

        // 1) Modo de proyección para la previsualización
        private PreviewProjection previewProjectionMode = PreviewProjection.PlateCarree;

        // 2) Geometría de previsualización, se mantiene entre invocaciones
        private Rectangle3d? _previewBound = null;
        /// <summary>
        /// Preview fields are projected copies of the result fields. Only RebuildPreviewGeometry
        /// writes them, and only DrawViewportWires reads them.
        /// </summary>
        private List<Point3d>? _previewBoundCorners = null;
        private List<Rectangle3d>? _previewTileBounds = null;
        private Point3d? _previewLocationPoint = null;

        /// <summary>
        /// The last two strings place the component under the "StreetDataInsight" tab in the "01 |
        /// GeoData" panel.
        /// </summary>
        public BoundBuilder() : base(
            "GeoData | Bound Builder",
            "Bound Builder",
            "Generates a bounding rectangle around a specified location, accounting for the Earth's curvature, and estimates the map tiles required to cover the defined area.",
            "StreetDataInsight",
            "01 | GeoData")
        { }

        // 3) Sobreescribe Write() para guardar la propiedad
        public override bool Write(GH_IWriter writer)
        {
            // The base data is written first. If it fails, false is returned right away and the
            // projection key is never added.
            if (!base.Write(writer))
                return false;

            // The key must match the one Read looks up.
            writer.SetInt32("PreviewProjection", (int)previewProjectionMode);
            return true;
        }

        // 4) Sobreescribe Read() para recuperar la propiedad
        public override bool Read(GH_IReader reader)
        {
            // If the base object cannot be read, the projection is left unchanged.
            if (!base.Read(reader))
                return false;

            // Any problem reading the key falls back to Plate Carrée instead of failing the load.
            // The method still returns true, so the rest of the document keeps loading.
            try
            {
                if (reader.ItemExists("PreviewProjection"))
                {
                    int savedMode = reader.GetInt32("PreviewProjection");
                    // Integers that are not enum members, for example 7 from a damaged file, are
                    // replaced with Plate Carrée, so the preview switch never meets an unknown
                    // mode.
                    previewProjectionMode = Enum.IsDefined(typeof(PreviewProjection), savedMode)
                        ? (PreviewProjection)savedMode
                        : PreviewProjection.PlateCarree;
                }
                else
                {
                    // Files saved without this key open in the default mode.
                    previewProjectionMode = PreviewProjection.PlateCarree;
                }
            }
            catch
            {
                previewProjectionMode = PreviewProjection.PlateCarree;
            }

            return true;
        }

        // 5) Añade dos entradas al menú contextual
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // The standard Grasshopper items come first, and the projection choices are appended
            // below a separator.
            base.AppendAdditionalMenuItems(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // The disabled item works only as a non-clickable header for the two choices below it.
            var label = new ToolStripMenuItem("Preview Projection")
            {
                Enabled = false
            };
            menu.Items.Add(label);
            
            // The menu is rebuilt each time it opens, so the check marks show the mode in effect
            // at that moment.
            var cbPlate = new ToolStripMenuItem("Plate Carrée")
            {
                Checked = (previewProjectionMode == PreviewProjection.PlateCarree)
            };
            cbPlate.Click += (s, e) => SetPreviewProjection(PreviewProjection.PlateCarree);
            menu.Items.Add(cbPlate);

            var cbMercator = new ToolStripMenuItem("Web Mercator")
            {
                Checked = (previewProjectionMode == PreviewProjection.WebMercator)
            };
            cbMercator.Click += (s, e) => SetPreviewProjection(PreviewProjection.WebMercator);
            menu.Items.Add(cbMercator);
        }

        /// <summary>
        /// Switches the preview projection. Output data is not affected, because the outputs are
        /// always in plain lon/lat degrees.
        /// </summary>
        private void SetPreviewProjection(PreviewProjection mode)
        {
            // Choosing the mode that is already active does nothing, so it leaves no empty undo
            // step.
            if (previewProjectionMode == mode) return;
            // The undo event is recorded before the field changes, so undo returns to the earlier
            // mode.
            RecordUndoEvent("Change Preview Projection");
            previewProjectionMode = mode;

            // Reconstruímos la geometría de preview con la nueva proyección.
            RebuildPreviewGeometry();

            // Pedimos redibujado
            ExpirePreview(true); // Como en el Get Map 
        }

        // Parámetros de entrada del componente
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 is read as a single string. The first number is taken as latitude and the
            // second as longitude.
            pManager.AddTextParameter("Location", "Loc", "The coordinates in the format \"latitude,longitude\" (e.g., \"19.355720782526816,-99.1900035901753\").", GH_ParamAccess.item);
            pManager[0].Optional = true;

            // Radius defaults to 50 m. SolveInstance also raises any smaller value to 50.
            pManager.AddNumberParameter("Radius", "Rad", "Radius in meters from the Location point.", GH_ParamAccess.item, 50);
            pManager[1].Optional = true;

            // Zoom defaults to 15. SolveInstance clamps it to the range 0–25, where 25 is the
            // highest zoom LatLonToTile accepts.
            pManager.AddIntegerParameter("Zoom", "Zoom", "Scale level for tile calculation (Maximum: 25).", GH_ParamAccess.item, 15);
            pManager[2].Optional = true;
        }

        // Parámetros de salida del componente
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        { 
            // Output indices 0–5 must stay in the order SolveInstance uses in its SetData calls.
            pManager.AddRectangleParameter("Bound", "Bnd", "A rectangle representing the bounding area centered on (Lon, Lat).", GH_ParamAccess.item);
            pManager.AddPointParameter("Bound Corners", "BndCrn", "Corner points of the bounding rectangle.", GH_ParamAccess.list);
            pManager.AddRectangleParameter("Tile Bound", "TileBnd", "Rectangles representing the bounds of each map tile.", GH_ParamAccess.list);
            pManager.AddTextParameter("Tile ID", "TileID", "Tile ID in the format 'Zoom/x/y'.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Tile Count", "TileCnt", "Estimated total number of tiles required to cover the area.", GH_ParamAccess.item);
            pManager.AddTextParameter("AreaInfo", "AInf", "Summary report of the area and tile calculation.", GH_ParamAccess.item);
        }

        // Lógica de resolución del componente
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Variables de entrada
            string location = null;
            // These locals keep their values if an optional input is left empty and GetData does
            // not fill them.
            double distance = 0;
            int zoom = 0;

            // A missing Location leaves location as null, which leads to the "no location" message
            // below.
            DA.GetData(0, ref location);
            DA.GetData(1, ref distance);
            DA.GetData(2, ref zoom);

            // Validaciones para los parámetros
            distance = Math.Max(50, Math.Abs(distance));
            // Negative values are made positive before clamping. A radius of -20 becomes 20 and
            // then 50, and a zoom of -3 becomes 3. A zoom of 0 is replaced with 15 rather than
            // used, so zoom level 0 can never be requested.
            zoom = zoom == 0 ? 15 : Math.Min(25, Math.Max(0, Math.Abs(zoom)));

            //--------------------------------------------------
            // Limpiamos cache:
            //--------------------------------------------------
            // Salida (valores por defecto si falla todo):
            Rectangle3d? boundRect = null;

            // Guardamos referencias de geometría entre invocaciones
            _bound = null;
            // Every cache is cleared first, so a failed solve leaves nothing from an earlier run
            // in the preview.
            _boundCorners = null;
            _tileBounds = null;
            _tileIDs = null;
            _locationPoint = null;
            _previewBound = null;
            _previewBoundCorners = null;
            _previewTileBounds = null;
            _previewLocationPoint = null;

            // Listas para acumular resultados
            List<Point3d> corners3d = null;
            // These start as empty lists, so the list outputs are empty rather than missing when
            // no tiles are found.
            var tileBounds = new List<Rectangle3d>();
            var tileIDs = new List<string>();

            int tileCount = 0;
            string areaInfo = "No data calculated";

            // Each failure branch below only sets areaInfo. The outputs still go out with their
            // empty or default values.
            if (!string.IsNullOrEmpty(location))
            {
                // latitud y longitud del input
                if (ParseLocation(location, out double lat, out double lon))
                {
                    // Convertimos a un punto con X=lon, Y=lat y Z=0 para dibujarlo en el viewport:
                    _locationPoint = new Point3d(lon, lat, 0.0);

                    // The square's half-size in degrees. Latitude degrees have a constant length,
                    // while longitude degrees shrink with cos(lat). For example, 50 m gives about
                    // 0.00044966° of latitude, and at latitude 60° it gives about 0.00089932° of
                    // longitude.
                    double? latDegDist = MetersToLatDeg(distance);
                    double? lonDegDist = MetersToLonDeg(distance, lat);

                    // MetersToLonDeg returns null at ±90° latitude, where cos(lat) is almost zero,
                    // which leads to the "could not calculate limits" message.
                    if (latDegDist.HasValue && lonDegDist.HasValue)
                    {
                        // Límites del área
                        double minLon = lon - lonDegDist.Value;
                        // Longitudes past ±180 are not wrapped, so an area that crosses the
                        // antimeridian falls outside LatLonToTile's range and yields no tiles.
                        double maxLon = lon + lonDegDist.Value;
                        double minLat = lat - latDegDist.Value;
                        double maxLat = lat + latDegDist.Value;

                        // Obtenemos tiles y generamos rectángulos
                        var tiles = GetTilesForBounds(minLon, maxLon, minLat, maxLat, zoom);

                        // The list is empty when the area reaches beyond ±85.0511° latitude or
                        // ±180° longitude, or when the bounds collapse.
                        if (tiles.Count > 0)
                        {
                            tileBounds = new List<Rectangle3d>(tiles.Count);
                            tileIDs = new List<string>(tiles.Count);

                            foreach (var t in tiles)
                            {
                                // Tile rectangles are in degrees. Each tile is a lon/lat box whose
                                // height depends on its row, so rows become shorter toward the
                                // equator.
                                Rectangle3d tileRect = CreateTileRectangle(t.Bounds);
                                tileBounds.Add(tileRect);
                                // IDs use the zoom/x/y order, with y counted downward from the
                                // north edge.
                                tileIDs.Add($"{t.Zoom}/{t.X}/{t.Y}");
                            }

                            // Tile count and summary are set only on success. Otherwise tileCount
                            // stays 0 and areaInfo holds an error message.
                            tileCount = tiles.Count;
                            areaInfo = FormatAreaInfo(tileCount, zoom, distance, lat, lon);
                        }
                        else
                        {
                            areaInfo = "Error: No se encontraron tiles para el área especificada";
                        }

                        // Rectángulo bound en 3D
                        try
                        {
                            // The plane origin is the south-west corner, and the axes run east
                            // (+X) and north (+Y), matching the lon/lat convention.
                            var boundPlane = new Plane(
                                new Point3d(minLon, minLat, 0),
                                Vector3d.XAxis,
                                Vector3d.YAxis
                            );

                            // Width and height are 2×lonDegDist and 2×latDegDist, so the square is
                            // centred on the location. For example, 50 m at 60° N gives a
                            // rectangle of about 0.0018° by 0.0009°.
                            Rectangle3d bound3d = new Rectangle3d(boundPlane, maxLon - minLon, maxLat - minLat);
                            if (bound3d.IsValid)
                            {
                                // Guardamos en variable local
                                boundRect = bound3d;

                                // RhinoCommon numbers the corners counterclockwise from the plane
                                // origin: SW, SE, NE, NW.
                                corners3d = new List<Point3d>
                                {
                                    bound3d.Corner(0),
                                    bound3d.Corner(1),
                                    bound3d.Corner(2),
                                    bound3d.Corner(3)
                                };

                                // Guardamos en nuestras variables de cache, 
                                // para disponer de ellas en DrawViewportWires
                                _bound = boundRect;
                                // The tile lists are cached only when the bound is valid, so the
                                // preview shows tiles only together with their bound, even though
                                // the outputs below still send the tiles.
                                _boundCorners = corners3d;
                                _tileBounds = tileBounds;
                                _tileIDs = tileIDs;
                            }
                        }
                        catch
                        {
                            // Ignorar creación inválida
                        }
                    }
                    else
                    {
                        areaInfo = "Error: No se pudieron calcular los límites del área";
                    }
                }
                else
                {
                    areaInfo = "Error: Formato de ubicación inválido. Use 'latitud,longitud'";
                }
            }
            else
            {
                areaInfo = "Error: No se proporcionó ubicación";
            }

            // This runs on every solve, including failed ones, so the preview fields always match
            // the cleared or refilled caches.
            RebuildPreviewGeometry();

            //--------------------------------------------------
            // Enviamos el output al componente
            //--------------------------------------------------
            if (boundRect.HasValue)
            {
                // The null in the else branch leaves output 0 empty when no valid rectangle was
                // built.
                DA.SetData(0, boundRect.Value);
            }
            else
            {
                DA.SetData(0, null); // GH interpretará null como Empty
            }

            // corners3d stays null unless the bound is valid.
            DA.SetDataList(1, corners3d);
            DA.SetDataList(2, tileBounds);
            DA.SetDataList(3, tileIDs);
            DA.SetData(4, tileCount);
            DA.SetData(5, areaInfo);
        }

        ////////////////////////////////////////////////////
        // MÉTODOS AUXILIARES //////////////////////////////
        ////////////////////////////////////////////////////
        private static bool ParseLocation(string locStr, out double lat, out double lon)
        {
            // The out values are set to 0 first, so callers see zeros on any failure.
            lat = 0;
            lon = 0;

            // Blank input is rejected before the helper methods are called.
            if (string.IsNullOrWhiteSpace(locStr))
            {
                return false;
            }

            // Limpiar y normalizar input
            string normalizedInput = CoordinateSwapUtils.Sanitize(locStr);

            // Dividir en componentes
            double[] coords;
            try
            {
                // CoordinateSwapUtils throws FormatException on text it cannot parse, and that
                // case is turned into a false return.
                coords = CoordinateSwapUtils.ParseValues(normalizedInput);
            }
            catch (FormatException)
            {
                return false;
            }

            // Fewer than two numbers is invalid. Values after the second are ignored.
            if (coords.Length < 2)
            {
                return false;
            }

            // Obtener valores originales sin conversión
            double val1 = coords[0], val2 = coords[1];

            // Validar rangos de latitud y longitud
            if (val1 < -90 || val1 > 90 || val2 < -180 || val2 > 180)
            {
                // The order is taken as given and the numbers are not swapped: "-99.19,19.35"
                // fails here because -99.19 is outside the latitude range, not because it is read
                // as a longitude.
                return false;
            }

            lat = val1;
            lon = val2;
            return true;
        }

        /// <summary>
        /// Convierte metros a grados de latitud
        /// </summary>
        private static double? MetersToLatDeg(double distanceM)
        {
            // Arc length over radius gives radians, then degrees. Zero or negative distances
            // return null, although SolveInstance always passes at least 50.
            return distanceM > 0 ? distanceM * RAD_TO_DEG / R_EARTH : (double?)null;
        }

        /// <summary>
        /// Metres to degrees of longitude at the given latitude, widened by 1/cos(lat) because
        /// meridians converge toward the poles.
        /// </summary>
        private static double? MetersToLonDeg(double distanceM, double latDeg)
        {
            if (distanceM <= 0)
                return null;

            double cosLat = Math.Cos(latDeg * DEG_TO_RAD);
            // The check protects against dividing by a near-zero cosine at the poles. Returning
            // null there makes SolveInstance report an error.
            if (Math.Abs(cosLat) < 1e-12)
                return null;

            // At latitude 0, 50 m gives about 0.00045°, and at 60° the cosine is 0.5, so the
            // result doubles to about 0.0009°.
            return distanceM * RAD_TO_DEG / (R_EARTH * cosLat);
        }

        /// <summary>
        /// Builds the AreaInfo text, one line per item, joined with "\n".
        /// </summary>
        private static string FormatAreaInfo(int tileCount, int zoom, double distance, double centerLat, double centerLon)
        {
            // The centre uses invariant culture so the decimal point is always '.'. The radius is
            // truncated to whole metres, so 75.9 prints as 75.
            var info = new List<string>
            {
                "Calculated Area:",
                string.Format(CultureInfo.InvariantCulture, "  Center: {0:F6}, {1:F6}", centerLat, centerLon),
                $"  Radius: {(int)distance} m",
                $"  Zoom Level: {zoom}",
                $"  Tiles Found: {tileCount}"
            };

            // Estimates the grid shape from the count alone: 9 tiles gives "3x3 tiles", and 6
            // gives sqrt 2.449…, printed as "~2.4 tiles per side". The tile layout itself is not
            // checked.
            if (tileCount > 0)
            {
                double sqrtTiles = Math.Sqrt(tileCount);
                int roundSqrt = (int)sqrtTiles;
                if (Math.Abs(sqrtTiles - roundSqrt) < 1e-9)
                {
                    info.Add($"  Configuration: {roundSqrt}x{roundSqrt} tiles");
                }
                else
                {
                    info.Add(string.Format(CultureInfo.InvariantCulture, "  Configuration: ~{0:F1} tiles per side", sqrtTiles));
                }
            }

            return string.Join("\n", info);
        }

        /// <summary>
        /// The Mercator northing, ln(tan(π/4 + φ/2)), expressed in degrees so it can be compared
        /// with latitudes. For example, 10° gives about 10.05.
        /// </summary>
        private static double WebMercatorYDegEquivalent(double latDeg)
        {
            // Clamping keeps tan away from infinity at ±90° and matches the tile-grid cutoff.
            double clampedLat = Math.Max(LAT_MIN, Math.Min(LAT_MAX, latDeg));
            double latRad = clampedLat * DEG_TO_RAD;
            return Math.Log(Math.Tan(Math.PI / 4.0 + latRad / 2.0)) * RAD_TO_DEG;
        }

        /// <summary>
        /// Plate Carrée passes lon/lat through unchanged. Web Mercator keeps X and replaces Y.
        /// </summary>
        private static Point3d ProjectPreviewPoint(double lon, double lat, PreviewProjection mode, double refLat)
        {
            switch (mode)
            {
                case PreviewProjection.PlateCarree:
                    return new Point3d(lon, lat, 0.0);

                case PreviewProjection.WebMercator:
                    // The Mercator offset is measured from the reference latitude and added back
                    // to it, so refLat stays where it is and the area around it is stretched. With
                    // refLat 0, latitude 10 moves to about 10.05.
                    double yMerc = WebMercatorYDegEquivalent(lat) - WebMercatorYDegEquivalent(refLat) + refLat;
                    return new Point3d(lon, yMerc, 0.0);

                default:
                    // Any mode outside the enum falls back to Plate Carrée.
                    return new Point3d(lon, lat, 0.0);
            }
        }

        /// <summary>
        /// Rebuilds every preview field from the cached degree-space fields. It is called after
        /// each solve and after a projection change.
        /// </summary>
        private void RebuildPreviewGeometry()
        {
            // Definimos referencia de latitud para toda la proyección
            double refLat;
            // One reference latitude is used for every point, so the bound and the tiles are
            // shifted together and stay aligned. The location is preferred, then the mean corner
            // latitude, then the equator.
            if (_locationPoint.HasValue)
            {
                refLat = _locationPoint.Value.Y;
            }
            else if (_boundCorners != null && _boundCorners.Count > 0)
            {
                refLat = 0;
                foreach (var c in _boundCorners) refLat += c.Y; // latitud
                refLat /= _boundCorners.Count;
            }
            else
            {
                refLat = 0; // fallback
            }

            // Re-proyectar el punto de localización
            _previewLocationPoint = _locationPoint.HasValue
                ? ProjectPreviewPoint(_locationPoint.Value.X, _locationPoint.Value.Y, previewProjectionMode, refLat)
                : (Point3d?)null;

            // BOUND (rectángulo)
            if (_boundCorners != null && _boundCorners.Count > 0)
            {
                // The corners are projected one by one. Mercator only moves Y, so they keep the
                // SW, SE, NE, NW order.
                var projectedCorners = new List<Point3d>(_boundCorners.Count);
                foreach (var c in _boundCorners)
                {
                    projectedCorners.Add(ProjectPreviewPoint(c.X, c.Y, previewProjectionMode, refLat));
                }
                _previewBoundCorners = projectedCorners;

                // Reconstruimos un bounding rect a partir de los 4 corners re-proyectados
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                foreach (var c in projectedCorners)
                {
                    if (c.X < minX) minX = c.X;
                    if (c.X > maxX) maxX = c.X;
                    if (c.Y < minY) minY = c.Y;
                    if (c.Y > maxY) maxY = c.Y;
                }
                var plane = new Plane(new Point3d(minX, minY, 0), Vector3d.XAxis, Vector3d.YAxis);
                var rect = new Rectangle3d(plane, maxX - minX, maxY - minY);
                // A degenerate rectangle is dropped and nothing is drawn for it.
                _previewBound = rect.IsValid ? rect : (Rectangle3d?)null;
            }
            else
            {
                _previewBoundCorners = null;
                _previewBound = null;
            }

            // TILES (cada rectángulo) 
            if (_tileBounds != null)
            {
                // Only the SW corner (0) and NE corner (2) are projected. X is unchanged and the
                // Mercator Y grows with latitude, so the absolute differences give the projected
                // width and height.
                var projectedTiles = new List<Rectangle3d>(_tileBounds.Count);
                foreach (var rectTile in _tileBounds)
                {
                    var corner0 = rectTile.Corner(0);
                    var corner2 = rectTile.Corner(2);

                    var p0 = ProjectPreviewPoint(corner0.X, corner0.Y, previewProjectionMode, refLat);
                    var p2 = ProjectPreviewPoint(corner2.X, corner2.Y, previewProjectionMode, refLat);

                    var plane = new Plane(p0, Vector3d.XAxis, Vector3d.YAxis);
                    var newRect = new Rectangle3d(plane,
                                                  Math.Abs(p2.X - p0.X),
                                                  Math.Abs(p2.Y - p0.Y));
                    
                    // Agregamos el rectángulo a la lista
                    projectedTiles.Add(newRect);
                }
                // The list has the same order as _tileIDs, which DrawViewportWires relies on when
                // it places the labels.
                _previewTileBounds = projectedTiles;
            }
            else
            {
                _previewTileBounds = null;
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Manejo de TILES y geometría                                       //
        ///////////////////////////////////////////////////////////////////////
        private static bool LatLonToTile(double lat, double lon, int zoom, out int tx, out int ty)
        {
            // Returns false and leaves (0,0) for latitudes outside the Mercator limits, longitudes
            // outside ±180, or zooms outside 0–25.
            tx = ty = 0;
            if (lat < LAT_MIN || lat > LAT_MAX || lon < -180.0 || lon > 180.0 || zoom < 0 || zoom > 25)
                return false;

            double latRad = lat * DEG_TO_RAD;
            // The grid is n×n tiles. At zoom 25, n is 33,554,432, which still fits in an int.
            int n = 1 << zoom;

            // Tile x is the longitude fraction of the full 360° times n. For example, at zoom 1 a
            // longitude of 0 gives x = 180·2/360 = 1.
            tx = (int)((lon + 180.0) * n / 360.0);
            // ln(tan φ + sec φ) is the Mercator northing in radians, and y counts down from the
            // north edge. At zoom 1 a latitude of 0 gives tmp 0 and y = 1·2·0.5 = 1.
            double tmp = Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad));
            ty = (int)((1.0 - tmp / Math.PI) * n * 0.5);

            int maxVal = n - 1;
            tx = Math.Max(0, Math.Min(maxVal, tx));
            // Clamping maps the exact east edge (+180°, which gives x = n) and rounding at the
            // poles into the last tile.
            ty = Math.Max(0, Math.Min(maxVal, ty));
            return true;
        }

        /// <summary>
        /// A tile's extent in degrees. LatTop is north of LatBottom because tile y grows southward.
        /// </summary>
        private struct TileBoundsData
        {
            public double LonLeft, LonRight, LatBottom, LatTop;
        }

        /// <summary>
        /// Inverts the tile formula. At zoom 1, tile (0,0) spans longitudes -180 to 0 and latitudes
        /// 0 to atan(sinh π) ≈ 85.0511.
        /// </summary>
        private static TileBoundsData TileToBounds(int x, int y, int zoom)
        {
            int n = 1 << zoom;
            double invN = 1.0 / n;
            return new TileBoundsData
            {
                LonLeft = x * invN * 360 - 180,
                LonRight = (x + 1) * invN * 360 - 180,
                LatTop = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y * invN))) * RAD_TO_DEG,
                LatBottom = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (y + 1) * invN))) * RAD_TO_DEG
            };
        }

        /// <summary>
        /// Closed-interval overlap test: two boxes that only share an edge or a corner also count
        /// as intersecting.
        /// </summary>
        private static bool RectsIntersect(
            double minLon1, double maxLon1, double minLat1, double maxLat1,
            double minLon2, double maxLon2, double minLat2, double maxLat2)
        {
            return (maxLon1 >= minLon2 && minLon1 <= maxLon2 && maxLat1 >= minLat2 && minLat1 <= maxLat2);
        }

        private struct TileInfo
        {
            public int X, Y, Zoom;
            public TileBoundsData Bounds;
        }

        /// <summary>
        /// Tiles are found by taking the tile index range of the area's corners, widening it by one
        /// tile on each side, and keeping each tile in that range whose degree box overlaps the
        /// area.
        /// </summary>
        private static List<TileInfo> GetTilesForBounds(
            double minLon, double maxLon, double minLat, double maxLat, int zoom)
        {
            var list = new List<TileInfo>();

            // Empty or inverted bounds give an empty list. SolveInstance also checks for that
            // case.
            if (minLon >= maxLon || minLat >= maxLat)
                return list;

            // Esquinas (minLon, maxLat) y (maxLon, minLat)
            if (!LatLonToTile(maxLat, minLon, zoom, out int tMinX, out int tMinY))
                return list;
            if (!LatLonToTile(minLat, maxLon, zoom, out int tMaxX, out int tMaxY))
                return list;

            // Expandir
            int maxVal = (1 << zoom) - 1;
            tMinX = Math.Max(0, tMinX - 1);
            tMaxX = Math.Min(maxVal, tMaxX + 1);

            // Despite their names, xStart and xEnd limit the y (row) loop below. Min and Max are
            // used so the order of the two corner rows does not matter.
            int xStart = Math.Max(0, Math.Min(tMinY, tMaxY) - 1);
            int xEnd = Math.Min(maxVal, Math.Max(tMinY, tMaxY) + 1);

            for (int x = tMinX; x <= tMaxX; x++)
            {
                for (int y = xStart; y <= xEnd; y++)
                {
                    TileBoundsData b = TileToBounds(x, y, zoom);
                    if (RectsIntersect(minLon, maxLon, minLat, maxLat, b.LonLeft, b.LonRight, b.LatBottom, b.LatTop))
                    {
                        list.Add(new TileInfo { X = x, Y = y, Zoom = zoom, Bounds = b });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Turns a tile's degree box into a rectangle anchored at its south-west corner, in the
        /// same lon/lat space as the bound.
        /// </summary>
        private static Rectangle3d CreateTileRectangle(TileBoundsData tb)
        {
            // Esquina inferior izquierda
            Point3d cornerBL = new Point3d(tb.LonLeft, tb.LatBottom, 0);

            // Plano con X/Y
            Plane plane = new Plane(cornerBL, Vector3d.XAxis, Vector3d.YAxis);

            // Ancho/alto en lon/lat (grados)
            double width = tb.LonRight - tb.LonLeft;  // E-O
            // Positive because LatTop is north of LatBottom, which keeps the rectangle's corners
            // in RhinoCommon's usual order.
            double height = tb.LatTop - tb.LatBottom;   // S-N

            // Creamos el rectángulo
            return new Rectangle3d(plane, width, height);
        }

        // Dibujado en viewport

        // IGH_PreviewObject //
        public override bool IsPreviewCapable => true;

        // IGH_PreviewObject //
        public override void DrawViewportWires(Grasshopper.Kernel.IGH_PreviewArgs args)
        {
            // 1) Dibujar punto de ubicación
            if (_previewLocationPoint.HasValue)
            {
                // The location is drawn as a tag-style marker in the same yellow-green as the
                // bound.
                args.Display.DrawPoint(_previewLocationPoint.Value, Rhino.Display.PointStyle.Tag, Color.Black, Color.GreenYellow, 10, 0, 4, 0, true, true);
            }

            // 2) Dibujar bound (si existe)
            if (_previewBound.HasValue)
            {
                // The bound is turned into a NURBS curve on every draw, because DrawCurve takes a
                // curve rather than a rectangle.
                args.Display.DrawCurve(_previewBound.Value.ToNurbsCurve(), Color.GreenYellow, 2);
            }

            // 3) Dibujar esquinas del bound
            if (_previewBoundCorners != null)
            {
                foreach (var c in _previewBoundCorners)
                {
                    // Corner dots are drawn after the bound, on top of its outline.
                    args.Display.DrawPoint(c, Rhino.Display.PointStyle.Simple, 4, Color.GreenYellow);
                }
            }

            // 4) Dibujar los rectángulos de tiles
            if (_previewTileBounds != null)
            {
                Color tileColor = Color.Red;
                // Up to 400 tiles are drawn with dotted edges. Above that, each tile is drawn as
                // one solid curve to keep redraws cheap.
                bool organizedTiles = _previewTileBounds.Count <= 400; // hasta 400 tiles, dibujar como "grid"

                foreach (var rectTile in _previewTileBounds)
                {
                    var nurbs = rectTile.ToNurbsCurve();

                    // a) Dibujar simple 
                    if (!organizedTiles)
                    {
                        args.Display.DrawCurve(nurbs, tileColor, 2);
                        continue;
                    }

                    // b) Dibujar como polilínea
                    if (nurbs.TryGetPolyline(out var poly) && poly != null && poly.Count > 1)
                    {
                        for (int i = 0; i < poly.Count - 1; i++)
                        {
                            var seg = new Line(poly[i], poly[i + 1]);
                            args.Display.DrawDottedLine(seg, tileColor);
                        }
                    }
                    else
                    {
                        // c) Fallback a la curva normal
                        args.Display.DrawCurve(nurbs, tileColor, 1);
                    }
                }

            }

            // 5) Dibujar IDs de tiles (solo con el componente seleccionado)
            if (_tileIDs != null && _previewTileBounds != null && Attributes != null && Attributes.Selected)
            {
                // Labels are shown only while the component is selected, so large grids do not
                // clutter the viewport.
                Color txtColor = Color.Black;
                Color bkColor = Color.White;
                // The loop stops at the shorter list, and each ID is placed at the centre of its
                // projected tile at the same index.
                for (int i = 0; i < _tileIDs.Count && i < _previewTileBounds.Count; i++)
                {
                    var center = _previewTileBounds[i].Center;
                    var dot = new TextDot(_tileIDs[i], center);
                    args.Display.DrawDot(dot, txtColor, bkColor, txtColor);
                }
            }
        }

        // Opciones
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Reads the icon bitmap from the project's resources.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => global::StreetDataInsight.Properties.Resources.BoundBuilder;

        /// <summary>
        /// Grasshopper uses this GUID to match saved components to this class, so changing it would
        /// break existing documents.
        /// </summary>
        public override Guid ComponentGuid => new Guid("40b05639-f809-404f-bb1f-ab1fc0fd7847");

    }
}
