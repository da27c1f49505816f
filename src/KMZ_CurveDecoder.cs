/*
 * Turns a Google Earth KMZ file into Rhino polylines plus one text location per polyline, and
 * keeps the same geometry for viewport preview. SolveInstance copies the archive into its own
 * temporary folder, extracts it and reads doc.kml. It collects the coordinate text of every
 * LineString, both directly under a Placemark and inside a MultiGeometry, through
 * AddCoordinatesText. ParseCoordinateBlock then turns each text block into points. The preview
 * fields are rebuilt on every solve and read by ClippingBox and DrawViewportWires, so the preview
 * always matches the latest outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace StreetDataInsight
{
    public class KMZ_CurveDecoder : GH_Component
    {
        // Standard namespace for KML Version 2.2
        private static readonly XNamespace KmlNs = "http://www.opengis.net/kml/2.2";

        // Data kept for viewport preview only — no output meaning.
        private List<Curve> _previewCurves = new List<Curve>();
        /// <summary>
        /// Midpoints of the polylines that produced a Location entry, drawn as red crosses so each
        /// location string can be matched to its curve.
        /// </summary>
        private List<Point3d> _previewPoints = new List<Point3d>();

        public KMZ_CurveDecoder()
            : base(
                "Google | KMZ Curve Decoder", "KMZ Curve Decoder",
                "Decodes Google Earth KMZ files and converts the contained traces into georeferenced Rhino curves.",
                "StreetDataInsight", "01 | GeoData")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Kmz", "Kmz",
                "The path to the KMZ file.",
                GH_ParamAccess.item);
            // Optional so an unconnected input is not an error: an empty or null path just yields
            // two empty outputs.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Each entry is a plain "lat,lon,alt" text line built from a polyline midpoint, not a
            // dictionary object.
            pManager.AddTextParameter("Location", "Loc", "A list of dictionaries with latitude, longitude, and altitude.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Polyline", "Ply", "A list of Rhino PolylineCurve objects.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string kmzFilePath = null;
            DA.GetData(0, ref kmzFilePath);

            var resultLocation = new List<string>();
            var resultPolyline = new List<Curve>();
            
            // New lists replace the previous ones rather than being cleared, so the preview only
            // ever shows the result of the current solve, including the early exits below.
            _previewCurves = new List<Curve>();
            _previewPoints = new List<Point3d>();

            if (string.IsNullOrEmpty(kmzFilePath))
            {
                DA.SetDataList(0, resultLocation);
                DA.SetDataList(1, resultPolyline);
                return;
            }

            if (!File.Exists(kmzFilePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "El archivo File no existe.");
                DA.SetDataList(0, resultLocation);
                DA.SetDataList(1, resultPolyline);
                return;
            }

            // Set working directories and file names
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(kmzFilePath);
            // A fresh GUID folder per solve keeps concurrent or repeated solves from sharing
            // files, and the finally block deletes the whole folder afterwards.
            string workDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string zipFilePath = Path.Combine(workDir, fileNameWithoutExt + ".zip");
            string extractedFolder = Path.Combine(workDir, fileNameWithoutExt);
            string docKmlPath = Path.Combine(extractedFolder, "doc.kml");

            try
            {
                // KMZ is actually a ZIP archive containing doc.kml
                // Copy it with a .zip extension before extracting it
                Directory.CreateDirectory(workDir);
                // Overwrite is allowed because the copy target sits in the new work folder under
                // the input file's own name.
                File.Copy(kmzFilePath, zipFilePath, true);

                // Delete previous extraction to prevent conflicting duplicates
                if (Directory.Exists(extractedFolder))
                {
                    Directory.Delete(extractedFolder, true);
                }

                // Decompress the KMZ package
                ZipFile.ExtractToDirectory(zipFilePath, extractedFolder);

                // Only a root-level doc.kml is read; an archive whose KML has another name or sits
                // in a subfolder ends here with an error and empty outputs. Returning inside the
                // try still runs the finally cleanup.
                if (!File.Exists(docKmlPath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "doc.kml not found inside the KMZ package.");
                    DA.SetDataList(0, resultLocation);
                    DA.SetDataList(1, resultPolyline);
                    return;
                }

                // Parse the XML structure
                XDocument doc = XDocument.Load(docKmlPath);

                // Extract all coordinate strings from LineString elements
                // Searching both at the Placemark level and within MultiGeometry
                var coordStrings = new List<string>();

                // Descendants finds placemarks at any depth (inside Folder or Document elements).
                // Only direct LineString children and LineStrings directly inside a MultiGeometry
                // are taken; points and polygons are ignored.
                foreach (var placemark in doc.Descendants(KmlNs + "Placemark"))
                {
                    // Direct LineString handling
                    foreach (var lineString in placemark.Elements(KmlNs + "LineString"))
                    {
                        AddCoordinatesText(lineString, coordStrings);
                    }

                    // Looking for coordinates within MultiGeometry
                    foreach (var multi in placemark.Elements(KmlNs + "MultiGeometry"))
                    {
                        foreach (var ls in multi.Elements(KmlNs + "LineString"))
                        {
                            AddCoordinatesText(ls, coordStrings);
                        }
                    }
                }

                // Coordinate parsing and curve construction
                foreach (string coordText in coordStrings)
                {
                    // A block with some bad tokens still yields the points that did parse, so one
                    // typo drops one vertex, not the whole trace.
                    var points = ParseCoordinateBlock(coordText, out bool hadMalformedToken);
                    if (hadMalformedToken)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "One or more coordinate tokens could not be parsed and were skipped.");
                    }

                    // Blocks with zero or one valid point are dropped silently, since a polyline
                    // needs at least two vertices.
                    if (points.Count >= 2)
                    {
                        var polyline = new PolylineCurve(points);
                        resultPolyline.Add(polyline);

                        // The curve is already in the Polyline output at this point, so a later
                        // skip removes only its Location entry. Polyline and Location lists can
                        // therefore differ in length and need not line up index by index.
                        _previewCurves.Add(polyline);

                        // Representative point for Location display
                        // Using the curve midpoint is more robust than just the first point
                        Point3d mid = polyline.PointAtNormalizedLength(0.5);

                        // X, Y, Z here are still in KML order: longitude, latitude, altitude.
                        double[] geographicData = { mid.X, mid.Y, mid.Z };

                        if (!CoordinateSwapUtils.HasPlausibleMagnitude(geographicData))
                        {
                            // Midpoint itself is not valid geographic data; this polyline
                            // contributes nothing meaningful to the Location output.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "Skipped a placemark whose midpoint coordinates are outside a plausible geographic range.");
                            // The curve and its preview stay; only the location string and the
                            // preview midpoint are left out.
                            continue;
                        }

                        // Location output swaps the axis order:
                        // (Lon,Lat) -> (Lat,Lon) with Z kept.
                        double[] swapped = CoordinateSwapUtils.SwapXY(geographicData, removeElevation: false);

                        // InvariantCulture ensures the point coordinates use dots
                        // as decimal separators.
                        string formattedLocation = string.Format(CultureInfo.InvariantCulture,
                            "{0},{1},{2}", swapped[0], swapped[1], swapped[2]);

                        // Example: midpoint (lon 2.17, lat 41.38, alt 0) becomes "41.38,2.17,0".
                        resultLocation.Add(formattedLocation);
                        _previewPoints.Add(mid);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O, zip or XML failure lands here. Outputs filled before the failure are
                // still sent by the calls after the finally block.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error processing KMZ file: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Cleanup failures from locked files or missing rights are swallowed so they
                    // never replace the real result or error; other exception types would still
                    // propagate.
                    if (Directory.Exists(workDir))
                    {
                        Directory.Delete(workDir, true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Reached on success and after a caught exception, so both outputs are always assigned
            // on these paths.
            DA.SetDataList(0, resultLocation);
            DA.SetDataList(1, resultPolyline);
        }

        /// <summary>
        /// Adds the raw text of the LineString's direct coordinates child. Missing or
        /// whitespace-only elements are skipped so they do not count as empty traces.
        /// </summary>
        private static void AddCoordinatesText(XElement lineString, List<string> target)
        {
            var coordElement = lineString.Element(KmlNs + "coordinates");
            if (coordElement != null && !string.IsNullOrWhiteSpace(coordElement.Value))
            {
                target.Add(coordElement.Value);
            }
        }

        /// <summary>
        /// Parses KML coordinate text into points and reports through hadMalformedToken whether any
        /// token was dropped.
        /// </summary>
        private static List<Point3d> ParseCoordinateBlock(string coordText, out bool hadMalformedToken)
        {
            hadMalformedToken = false;
            var pointsList = new List<Point3d>();

            // Split by various whitespace characters found in KML data
            string[] splitCoords = coordText.Split(new[] { ' ', '\n', '\r', '\t' },
                StringSplitOptions.RemoveEmptyEntries);

            // Each token is one "x,y[,z]" tuple. Example: "2.17,41.38,12 2.18,41.39" gives
            // (2.17,41.38,12) and (2.18,41.39,0).
            foreach (string token in splitCoords)
            {
                string[] split = token.Split(',');
                // A token such as "2.17" with no comma is skipped and flagged.
                if (split.Length < 2)
                {
                    hadMalformedToken = true;
                    continue;
                }

                bool okX = double.TryParse(split[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
                bool okY = double.TryParse(split[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y);
                if (!okX || !okY)
                {
                    hadMalformedToken = true;
                    continue;
                }

                // A missing or unparsable third value leaves z at 0 without flagging, since
                // TryParse writes 0 on failure. Fields beyond the third are ignored.
                double z = 0;
                if (split.Length >= 3)
                {
                    double.TryParse(split[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                }

                // KML Coordinate Order: Longitude, Latitude, Altitude
                pointsList.Add(new Point3d(x, y, z));
            }

            return pointsList;
        }

        public override bool IsPreviewCapable => true;

        public override Rhino.Geometry.BoundingBox ClippingBox
        {
            get
            {
                // Starts empty so the box covers only the current preview geometry.
                var box = BoundingBox.Empty;
                foreach (var c in _previewCurves) box.Union(c.GetBoundingBox(false));
                foreach (var p in _previewPoints) box.Union(p);
                return box;
            }
        }

        /// <summary>
        /// Draws the decoded curves together with their midpoints,
        /// so the user can verify at a glance which placemark produced which point.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // The base call keeps the default wire preview; the black curves and red crosses are
            // drawn on top of it.
            base.DrawViewportWires(args);

            foreach (var curve in _previewCurves)
                args.Display.DrawCurve(curve, System.Drawing.Color.FromArgb(0, 0, 0), thickness: 1);

            foreach (var point in _previewPoints)
                args.Display.DrawPoint(point, Rhino.Display.PointStyle.Cross, 10,
                    System.Drawing.Color.FromArgb(255, 0, 0));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.KMZ_CurveDecoder;
        public override Guid ComponentGuid => new Guid("94f713a0-5f5d-42a6-9fa5-05409d75ff3f");
    }
}
