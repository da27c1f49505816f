/*
 * Converts geographic coordinates, held as latitude in X, longitude in Y and elevation in Z, into
 * local metres east, north and up on a sphere of radius 6,371,000 m, and back again. The direction
 * is switched from the context menu and saved with the document. SolveInstance drops null, blank
 * and invalid items and passes the rest to one of two pipelines. Location → Local gathers every
 * point of every item, takes their mean as a reference that it keeps in a field, and converts each
 * item with haversine distance and initial bearing. Local → Location searches the wires upstream
 * for a switch in the other mode and projects local metres back from that switch's stored
 * reference with the destination-point formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component with one generic list input and one generic list output whose names
    /// swap with the mode. The geographic-to-local helpers and the local-to-geographic helpers
    /// mirror each other type by type.
    /// </summary>
    public class GeoLocalSwitch : GH_Component
    {
        /// <summary>
        /// Current direction, where true converts Location → Local. It defaults to true so that it
        /// matches the labels registered by the constructor and RegisterInputParams. ToggleMode
        /// flips it and Read restores it.
        /// </summary>
        private bool isLocationToLocal = true;
        /// <summary>
        /// Written on every Location → Local solve that finds at least one point, and read by
        /// downstream switches in FindUpstreamReference. It is not serialised, so after a file is
        /// opened it stays null until this component solves again.
        /// </summary>
        private Point3d? reference; // lat, lon, elev about which the last Location → Local conversion measured

        public GeoLocalSwitch()
          : base("Haversine | Location ↔ Local Switch", "Location ↔ Local Switch",
              "Converts between geographic coordinates (lat,lon) and local metric system (x,y,z).",
              "StreetDataInsight", "03 | GeoMetrical")
        {
        }

        /// <summary>
        /// List access lets one solve see every item at once, which the mean reference needs. The
        /// input is optional, so an unconnected input gives no error and simply produces no output.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Location", "Loc", "Geographic coordinates as text (lat,lon,elev) or geometry (Points, Curves, Polylines).", GH_ParamAccess.list);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Holds one item per input item that survived filtering, in the same order, with null
            // where converting that item failed.
            pManager.AddGenericParameter("Local", "Lcl", "Local coordinates as text (x,y,z) or transformed geometry.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Relabels the component and its single input and output to match isLocationToLocal.
        /// OnParametersChanged lets Grasshopper redraw the renamed parameters. This runs after a
        /// toggle and after reading a file, because the constructor always registers the Location →
        /// Local labels.
        /// </summary>
        private void UpdateParameterNames()
        {
            if (isLocationToLocal)
            {
                this.NickName = "Location ↔ Local Switch";
                Params.Input[0].Name = "Location";
                Params.Input[0].NickName = "Location";
                Params.Input[0].Description = "Geographic coordinates as text (lat,lon,elev) or geometry (Points, Curves, Polylines)";
                Params.Output[0].Name = "Local";
                Params.Output[0].NickName = "Local";
                Params.Output[0].Description = "Local coordinates as text (x,y,z) or transformed geometry";
            }
            else
            {
                this.NickName = "Local ↔ Location Switch";
                Params.Input[0].Name = "Local";
                Params.Input[0].NickName = "Local";
                Params.Input[0].Description = "Local coordinates as text (x,y,z) or geometry (Points, Curves, Polylines)";
                Params.Output[0].Name = "Location";
                Params.Output[0].NickName = "Location";
                Params.Output[0].Description = "Geographic coordinates as text (lat,lon,elev) or transformed geometry";
            }
            Params.OnParametersChanged();
        }

        /// <summary>
        /// Filters the incoming list, then runs the conversion for the current mode. Skipped items
        /// are dropped rather than replaced with null, so inputs [point, null, point] give a
        /// two-item output, and indices after a skipped item shift down by one.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputs = new List<object>();
            // An unconnected input or an empty list ends the solve before any warning is raised or
            // reference is updated.
            if (!DA.GetDataList(0, inputs)) return;
            if (inputs.Count == 0) return;

            var validInputs = new List<object>();

            for (int i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input at index {i} is null and was skipped");
                    continue;
                }

                // Blank text would make the parser throw, which would fail the whole list.
                // Catching it here turns it into a warning for that item only.
                if (input is GH_String ghStr && string.IsNullOrWhiteSpace(ghStr.Value))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input at index {i} is empty string and was skipped");
                    continue;
                }

                if (input is string str && string.IsNullOrWhiteSpace(str))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input at index {i} is empty string and was skipped");
                    continue;
                }

                // Validity is checked only for points, curves, meshes and breps; surfaces and
                // other types reach the converters as they are.
                if (input is GH_Point ghPt && !ghPt.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Point at index {i} is invalid and was skipped");
                    continue;
                }

                if (input is GH_Curve ghCurve && !ghCurve.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Curve at index {i} is invalid and was skipped");
                    continue;
                }

                if (input is GH_Mesh ghMesh && !ghMesh.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Mesh at index {i} is invalid and was skipped");
                    continue;
                }

                if (input is GH_Brep ghBrep && !ghBrep.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Brep at index {i} is invalid and was skipped");
                    continue;
                }

                validInputs.Add(input);
            }

            // When every item was skipped, the output is left unset and reference keeps its
            // previous value.
            if (validInputs.Count == 0) return;

            // Catches whatever escapes the per-item handlers. The main case is a malformed
            // coordinate string, which throws while all points are gathered, so the whole list
            // fails with an error instead of a single item.
            try
            {
                if (isLocationToLocal)
                {
                    var results = ConvertLocationToLocal(validInputs);
                    DA.SetDataList(0, results);
                }
                else
                {
                    var results = ConvertLocalToLocation(validInputs);
                    DA.SetDataList(0, results);
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Makes two passes over the items: the first pulls every point out to set the reference,
        /// and the second converts each item against it. The reference is a plain mean of
        /// latitudes, longitudes and elevations, weighted by how many points each item yields. For
        /// example, one point string plus a closed four-corner polyline gives six points, because a
        /// closed Rhino polyline repeats its first corner at the end, so that corner counts twice.
        /// </summary>
        private List<object> ConvertLocationToLocal(List<object> inputs)
        {
            var allPoints = ExtractAllPoints(inputs);

            // When no item yields a point, for instance when all are of unsupported types, the
            // result is empty and reference is not touched.
            if (allPoints.Count == 0)
                return new List<object>();

            double refLat = allPoints.Average(p => p.X);
            double refLon = allPoints.Average(p => p.Y);
            double refElev = allPoints.Average(p => p.Z);
            // Stored before any item is converted, so that a downstream switch in the other mode
            // can map its local metres back about the same centre.
            reference = new Point3d(refLat, refLon, refElev);

            var results = new List<object>();

            foreach (var input in inputs)
            {
                try
                {
                    var converted = ConvertSingleItem(input, refLat, refLon, refElev);
                    results.Add(converted);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Failed to convert item: {ex.Message}");
                    // The null keeps the output aligned one to one with the filtered inputs.
                    results.Add(null);
                }
            }

            return results;
        }

        /// <summary>
        /// Mirrors ConvertLocationToLocal. refX, refY, refZ is the point in the local frame that
        /// maps to the geographic origin originLat, originLon, originElev.
        /// </summary>
        private List<object> ConvertLocalToLocation(List<object> inputs)
        {
            // Gathers every local point; as in the other direction, a malformed string throws here
            // and fails the whole list.
            var localPoints = ExtractAllPointsLocal(inputs);

            if (localPoints.Count == 0)
                return new List<object>();

            // Local coordinates made upstream by a Location → Local switch are metres about its reference; others are
            // taken about their own mean, placed at 0,0,0.
            Point3d? origin = FindUpstreamReference(Params.Input[0]);
            double refX = origin.HasValue ? 0 : localPoints.Average(p => p.X);
            double refY = origin.HasValue ? 0 : localPoints.Average(p => p.Y);
            double refZ = origin.HasValue ? 0 : localPoints.Average(p => p.Z);

            // Without an upstream reference the origin is latitude 0, longitude 0, elevation 0. A
            // point 111.19 m east of the local mean therefore comes out near 0, 0.001, 0.
            double originLat = origin?.X ?? 0;
            double originLon = origin?.Y ?? 0;
            double originElev = origin?.Z ?? 0;

            var results = new List<object>();

            foreach (var input in inputs)
            {
                try
                {
                    var converted = ConvertSingleItemLocalToLocation(input, refX, refY, refZ, originLat, originLon, originElev);
                    results.Add(converted);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Failed to convert item: {ex.Message}");
                    results.Add(null);
                }
            }

            return results;
        }

        /// <summary>
        /// Depth-first search back through the wires from param for the first switch in Location →
        /// Local mode. A source owned by any other component sends the search through each of that
        /// component's inputs in order. A source with no component owner, such as a free-standing
        /// parameter, is followed through its own sources. Returns null when nothing is found on
        /// any branch.
        /// </summary>
        private static Point3d? FindUpstreamReference(IGH_Param param)
        {
            foreach (var source in param.Sources)
            {
                // A switch in Location → Local mode ends its branch with its reference, even if
                // that is still null, and the loop then tries the next source. A switch in the
                // other mode is a GH_Component, so the search continues through its inputs.
                Point3d? found = source.Owner is GeoLocalSwitch sw && sw.isLocationToLocal ? sw.reference
                    : source.Owner is GH_Component c ? c.Params.Input.Select(FindUpstreamReference).FirstOrDefault(r => r.HasValue)
                    : FindUpstreamReference(source);
                if (found.HasValue) return found;
            }
            return null;
        }

        /// <summary>
        /// Uses the same type dispatch as ExtractAllPoints but reads text as x,y[,z]. These points
        /// only feed the mean used when no upstream reference exists.
        /// </summary>
        private List<Point3d> ExtractAllPointsLocal(List<object> inputs)
        {
            var points = new List<Point3d>();

            foreach (var input in inputs)
            {
                if (input is GH_String ghStr)
                {
                    var localCoords = ParseLocalCoordinates(ghStr.Value);
                    points.Add(new Point3d(localCoords.x, localCoords.y, localCoords.z));
                }
                else if (input is string str)
                {
                    var localCoords = ParseLocalCoordinates(str);
                    points.Add(new Point3d(localCoords.x, localCoords.y, localCoords.z));
                }
                else if (input is GH_Point ghPoint)
                {
                    points.Add(ghPoint.Value);
                }
                else if (input is Point3d pt)
                {
                    points.Add(pt);
                }
                else if (input is GH_Curve ghCurve)
                {
                    points.AddRange(ExtractPointsFromCurve(ghCurve.Value));
                }
                else if (input is Curve curve)
                {
                    points.AddRange(ExtractPointsFromCurve(curve));
                }
                else if (input is GH_Mesh ghMesh)
                {
                    points.AddRange(ExtractPointsFromMesh(ghMesh.Value));
                }
                else if (input is Mesh mesh)
                {
                    points.AddRange(ExtractPointsFromMesh(mesh));
                }
                else if (input is GH_Brep ghBrep)
                {
                    points.AddRange(ExtractPointsFromBrep(ghBrep.Value));
                }
                else if (input is Brep brep)
                {
                    points.AddRange(ExtractPointsFromBrep(brep));
                }
                else if (input is GH_Surface ghSurface)
                {
                    points.AddRange(ExtractPointsFromBrep(ghSurface.Value));
                }
            }

            return points;
        }

        /// <summary>
        /// Splits on commas and parses with the invariant culture, so decimals must use a dot. A
        /// missing z becomes 0 and parts after the third are ignored. Fewer than two parts throws
        /// ArgumentException, and a non-numeric part throws from double.Parse. For example, " 3.5,
        /// -2 " gives (3.5, -2, 0).
        /// </summary>
        private (double x, double y, double z) ParseLocalCoordinates(string coordString)
        {
            var parts = coordString.Trim().Split(',');

            if (parts.Length < 2)
                throw new ArgumentException("Invalid coordinate format. Expected: x,y or x,y,z");

            double x = double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            double y = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
            double z = parts.Length > 2 ? double.Parse(parts[2].Trim(), CultureInfo.InvariantCulture) : 0;

            return (x, y, z);
        }

        /// <summary>
        /// Dispatches one item by type to a local-to-geographic converter and rewraps Grasshopper
        /// goo in the matching wrapper. A surface comes back as a brep, and any other type is
        /// returned unchanged.
        /// </summary>
        private object ConvertSingleItemLocalToLocation(object input, double refX, double refY, double refZ, double originLat, double originLon, double originElev)
        {
            if (input is GH_String ghStr)
            {
                return ConvertLocalCoordinateString(ghStr.Value, refX, refY, refZ, originLat, originLon, originElev);
            }
            else if (input is string str)
            {
                return ConvertLocalCoordinateString(str, refX, refY, refZ, originLat, originLon, originElev);
            }
            else if (input is GH_Point ghPoint)
            {
                return new GH_Point(ConvertPointLocalToGeo(ghPoint.Value, refX, refY, refZ, originLat, originLon, originElev));
            }
            else if (input is Point3d pt)
            {
                return ConvertPointLocalToGeo(pt, refX, refY, refZ, originLat, originLon, originElev);
            }
            else if (input is GH_Curve ghCurve)
            {
                return new GH_Curve(ConvertCurveLocalToGeo(ghCurve.Value, refX, refY, refZ, originLat, originLon, originElev));
            }
            else if (input is Curve curve)
            {
                return ConvertCurveLocalToGeo(curve, refX, refY, refZ, originLat, originLon, originElev);
            }
            else if (input is GH_Mesh ghMesh)
            {
                return new GH_Mesh(ConvertMeshLocalToGeo(ghMesh.Value, refX, refY, refZ, originLat, originLon, originElev));
            }
            else if (input is Mesh mesh)
            {
                return ConvertMeshLocalToGeo(mesh, refX, refY, refZ, originLat, originLon, originElev);
            }
            else if (input is GH_Brep ghBrep)
            {
                return new GH_Brep(ConvertBrepLocalToGeo(ghBrep.Value, refX, refY, refZ, originLat, originLon, originElev));
            }
            else if (input is Brep brep)
            {
                return ConvertBrepLocalToGeo(brep, refX, refY, refZ, originLat, originLon, originElev);
            }
            else if (input is GH_Surface ghSurface)
            {
                return new GH_Brep(ConvertBrepLocalToGeo(ghSurface.Value, refX, refY, refZ, originLat, originLon, originElev));
            }

            return input;
        }

        /// <summary>
        /// Output text is lat,lon,elev with invariant formatting, so ParseCoordinates can read it
        /// back.
        /// </summary>
        private string ConvertLocalCoordinateString(string coordString, double refX, double refY, double refZ, double originLat, double originLon, double originElev)
        {
            var (x, y, z) = ParseLocalCoordinates(coordString);
            var localPt = new Point3d(x, y, z);
            var geoPt = ConvertPointLocalToGeo(localPt, refX, refY, refZ, originLat, originLon, originElev);
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", geoPt.X, geoPt.Y, geoPt.Z);
        }

        /// <summary>
        /// Inverts ConvertPoint on the same sphere. The horizontal offset from the local reference
        /// becomes a distance and a bearing, and the destination-point formula moves that far from
        /// the origin along that bearing. Z is added to the origin elevation unchanged. Example:
        /// origin 0,0,0 and local point 111.19,0,5 give a bearing of π/2 and an angular distance of
        /// about 1.745e-5 rad. The result is latitude about 0, longitude about 0.001 and elevation
        /// 5.
        /// </summary>
        private Point3d ConvertPointLocalToGeo(Point3d localPt, double refX, double refY, double refZ, double originLat, double originLon, double originElev)
        {
            const double R = 6371000.0;

            double localX = localPt.X - refX;
            double localY = localPt.Y - refY;
            double localZ = localPt.Z - refZ;

            // A point exactly at the reference returns the origin as given, with no trigonometric
            // rounding.
            if (localX == 0 && localY == 0 && localZ == 0)
            {
                return new Point3d(originLat, originLon, originElev);
            }

            double distance = Math.Sqrt(localX * localX + localY * localY);
            // Atan2(x, y) rather than Atan2(y, x) measures the angle from north (+Y) clockwise
            // towards east (+X), matching the convention of CalculateBearing.
            double bearing = Math.Atan2(localX, localY);

            double lat1 = ToRadians(originLat);
            double lon1 = ToRadians(originLon);

            // distance / R is the angular distance in radians. The longitude that follows is not
            // normalised, so a result past 180 degrees stays past 180.
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(distance / R) + Math.Cos(lat1) * Math.Sin(distance / R) * Math.Cos(bearing));
            double lon2 = lon1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(distance / R) * Math.Cos(lat1), Math.Cos(distance / R) - Math.Sin(lat1) * Math.Sin(lat2));

            double finalLat = ToDegrees(lat2);
            double finalLon = ToDegrees(lon2);
            double finalElev = originElev + localZ;

            return new Point3d(finalLat, finalLon, finalElev);
        }

        /// <summary>
        /// Rebuilds a polyline vertex by vertex as a PolylineCurve. Any other curve is converted
        /// through a duplicate of its NURBS form, with each control point mapped and its weight
        /// kept. Knots and degree stay unchanged, so the curve between control points follows them
        /// rather than being mapped point by point. If there is no NURBS form, the input curve is
        /// returned unconverted.
        /// </summary>
        private Curve ConvertCurveLocalToGeo(Curve curve, double refX, double refY, double refZ, double originLat, double originLon, double originElev)
        {
            Polyline polyline;
            if (curve.TryGetPolyline(out polyline))
            {
                var controlPoints = new List<Point3d>();
                foreach (var pt in polyline)
                {
                    controlPoints.Add(ConvertPointLocalToGeo(pt, refX, refY, refZ, originLat, originLon, originElev));
                }
                return new PolylineCurve(controlPoints);
            }

            var nurbsCurve = curve.ToNurbsCurve();
            if (nurbsCurve != null)
            {
                // Control points are edited in place on this duplicate, leaving nurbsCurve itself
                // unchanged.
                var newCurve = nurbsCurve.Duplicate() as NurbsCurve;
                for (int i = 0; i < newCurve.Points.Count; i++)
                {
                    var cp = newCurve.Points[i];
                    var newPt = ConvertPointLocalToGeo(cp.Location, refX, refY, refZ, originLat, originLon, originElev);
                    newCurve.Points.SetPoint(i, newPt.X, newPt.Y, newPt.Z, cp.Weight);
                }
                return newCurve;
            }

            return curve;
        }

        /// <summary>
        /// Works on a copy so the input mesh is not modified, and moves vertices one by one while
        /// keeping faces and indices. Normals are recomputed afterwards because the old ones no
        /// longer match the moved vertices.
        /// </summary>
        private Mesh ConvertMeshLocalToGeo(Mesh mesh, double refX, double refY, double refZ, double originLat, double originLon, double originElev)
        {
            var newMesh = mesh.DuplicateMesh();

            for (int i = 0; i < newMesh.Vertices.Count; i++)
            {
                var vertex = new Point3d(newMesh.Vertices[i]);
                var convertedVertex = ConvertPointLocalToGeo(vertex, refX, refY, refZ, originLat, originLon, originElev);
                newMesh.Vertices.SetVertex(i, convertedVertex);
            }

            newMesh.Normals.ComputeNormals();
            newMesh.Compact();

            return newMesh;
        }

        /// <summary>
        /// Meshes the brep with default settings, merges the pieces into one mesh, converts its
        /// vertices and builds a brep from that mesh, so the result is faceted. Unlike ConvertBrep
        /// there is no per-face surface route: if meshing or rebuilding fails, an unconverted copy
        /// is returned.
        /// </summary>
        private Brep ConvertBrepLocalToGeo(Brep brep, double refX, double refY, double refZ, double originLat, double originLon, double originElev)
        {
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
            if (meshes != null && meshes.Length > 0)
            {
                var combinedMesh = new Mesh();
                foreach (var m in meshes)
                {
                    combinedMesh.Append(m);
                }

                var convertedMesh = ConvertMeshLocalToGeo(combinedMesh, refX, refY, refZ, originLat, originLon, originElev);
                var newBrep = Brep.CreateFromMesh(convertedMesh, false);
                if (newBrep != null) return newBrep;
            }

            return brep.DuplicateBrep();
        }

        private double ToDegrees(double radians)
        {
            return radians * (180.0 / Math.PI);
        }

        /// <summary>
        /// Flattens every supported item into geographic points for the reference mean. Text is
        /// parsed as lat,lon[,elev]; curves give polyline vertices or NURBS control points; meshes
        /// give vertices; breps and surfaces give vertices plus face control points. Unsupported
        /// types add nothing and so do not shift the mean.
        /// </summary>
        private List<Point3d> ExtractAllPoints(List<object> inputs)
        {
            var points = new List<Point3d>();

            foreach (var input in inputs)
            {
                if (input is GH_String ghStr)
                {
                    var coords = ParseCoordinates(ghStr.Value);
                    points.Add(new Point3d(coords.lat, coords.lon, coords.elev));
                }
                else if (input is string str)
                {
                    var coords = ParseCoordinates(str);
                    points.Add(new Point3d(coords.lat, coords.lon, coords.elev));
                }
                else if (input is GH_Point ghPoint)
                {
                    points.Add(ghPoint.Value);
                }
                else if (input is Point3d pt)
                {
                    points.Add(pt);
                }
                else if (input is GH_Curve ghCurve)
                {
                    points.AddRange(ExtractPointsFromCurve(ghCurve.Value));
                }
                else if (input is Curve curve)
                {
                    points.AddRange(ExtractPointsFromCurve(curve));
                }
                else if (input is GH_Mesh ghMesh)
                {
                    points.AddRange(ExtractPointsFromMesh(ghMesh.Value));
                }
                else if (input is Mesh mesh)
                {
                    points.AddRange(ExtractPointsFromMesh(mesh));
                }
                else if (input is GH_Brep ghBrep)
                {
                    points.AddRange(ExtractPointsFromBrep(ghBrep.Value));
                }
                else if (input is Brep brep)
                {
                    points.AddRange(ExtractPointsFromBrep(brep));
                }
                else if (input is GH_Surface ghSurface)
                {
                    points.AddRange(ExtractPointsFromBrep(ghSurface.Value));
                }
            }

            return points;
        }

        /// <summary>
        /// Uses the polyline vertices when the curve is a polyline, otherwise its NURBS control
        /// points, which for a curved input generally lie off the curve. A curve with no NURBS form
        /// adds no points.
        /// </summary>
        private List<Point3d> ExtractPointsFromCurve(Curve curve)
        {
            var points = new List<Point3d>();

            Polyline polyline;
            if (curve.TryGetPolyline(out polyline))
            {
                points.AddRange(polyline);
            }
            else
            {
                var nurbsCurve = curve.ToNurbsCurve();
                if (nurbsCurve != null)
                {
                    foreach (var cp in nurbsCurve.Points)
                    {
                        points.Add(cp.Location);
                    }
                }
            }

            return points;
        }

        private List<Point3d> ExtractPointsFromMesh(Mesh mesh)
        {
            var points = new List<Point3d>();
            foreach (var vertex in mesh.Vertices)
            {
                points.Add(new Point3d(vertex));
            }
            return points;
        }

        /// <summary>
        /// Collects the brep vertices, then every control point of each face's underlying NURBS
        /// surface. The underlying surface can extend past trims, so points may repeat a vertex or
        /// lie outside the visible face, and all of them count in the mean.
        /// </summary>
        private List<Point3d> ExtractPointsFromBrep(Brep brep)
        {
            var points = new List<Point3d>();

            foreach (var vertex in brep.Vertices)
            {
                points.Add(vertex.Location);
            }

            foreach (var face in brep.Faces)
            {
                var nurbsSurface = face.ToNurbsSurface();
                if (nurbsSurface != null)
                {
                    for (int u = 0; u < nurbsSurface.Points.CountU; u++)
                    {
                        for (int v = 0; v < nurbsSurface.Points.CountV; v++)
                        {
                            var cp = nurbsSurface.Points.GetControlPoint(u, v);
                            points.Add(cp.Location);
                        }
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// The geographic-to-local twin of ConvertSingleItemLocalToLocation, with the same type
        /// order and wrapping. Goo wrappers are tested before raw Rhino types, so goo inputs come
        /// back as goo.
        /// </summary>
        private object ConvertSingleItem(object input, double refLat, double refLon, double refElev)
        {
            if (input is GH_String ghStr)
            {
                return ConvertCoordinateString(ghStr.Value, refLat, refLon, refElev);
            }
            else if (input is string str)
            {
                return ConvertCoordinateString(str, refLat, refLon, refElev);
            }
            else if (input is GH_Point ghPoint)
            {
                return new GH_Point(ConvertPoint(ghPoint.Value, refLat, refLon, refElev));
            }
            else if (input is Point3d pt)
            {
                return ConvertPoint(pt, refLat, refLon, refElev);
            }
            else if (input is GH_Curve ghCurve)
            {
                return new GH_Curve(ConvertCurve(ghCurve.Value, refLat, refLon, refElev));
            }
            else if (input is Curve curve)
            {
                return ConvertCurve(curve, refLat, refLon, refElev);
            }
            else if (input is GH_Mesh ghMesh)
            {
                return new GH_Mesh(ConvertMesh(ghMesh.Value, refLat, refLon, refElev));
            }
            else if (input is Mesh mesh)
            {
                return ConvertMesh(mesh, refLat, refLon, refElev);
            }
            else if (input is GH_Brep ghBrep)
            {
                return new GH_Brep(ConvertBrep(ghBrep.Value, refLat, refLon, refElev));
            }
            else if (input is Brep brep)
            {
                return ConvertBrep(brep, refLat, refLon, refElev);
            }
            else if (input is GH_Surface ghSurface)
            {
                return new GH_Brep(ConvertBrep(ghSurface.Value, refLat, refLon, refElev));
            }

            return input;
        }

        /// <summary>
        /// Text in, text out. "0,0.001,5" with reference 0,0,0 returns roughly "111.19,…,5", where
        /// the middle value is a tiny rounding residue near 0.
        /// </summary>
        private string ConvertCoordinateString(string coordString, double refLat, double refLon, double refElev)
        {
            var (lat, lon, elev) = ParseCoordinates(coordString);
            var pt = new Point3d(lat, lon, elev);
            var localPt = ConvertPoint(pt, refLat, refLon, refElev);
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", localPt.X, localPt.Y, localPt.Z);
        }

        /// <summary>
        /// Performs an azimuthal equidistant mapping centred on the reference: distance and
        /// direction from the reference are kept. x = distance × sin(bearing) gives metres east, y
        /// = distance × cos(bearing) gives metres north, and z is the elevation difference;
        /// elevation plays no part in distance or bearing. Example: reference 0,0,0 and point
        /// 0,0.001,5 give about 111.19 m at bearing π/2, hence x about 111.19, y near 0 and z 5.
        /// </summary>
        private Point3d ConvertPoint(Point3d geoPt, double refLat, double refLon, double refElev)
        {
            double lat = geoPt.X;
            double lon = geoPt.Y;
            double elev = geoPt.Z;

            // Only an exact match takes this shortcut; the formulas would give the same zero.
            if (lat == refLat && lon == refLon && elev == refElev)
            {
                return new Point3d(0, 0, 0);
            }

            double distance = HaversineDistance(refLat, refLon, lat, lon);
            double bearing = CalculateBearing(refLat, refLon, lat, lon);

            double x = distance * Math.Sin(bearing);
            double y = distance * Math.Cos(bearing);
            double z = elev - refElev;

            return new Point3d(x, y, z);
        }

        /// <summary>
        /// Uses the same strategy as ConvertCurveLocalToGeo in the other direction. Any curve that
        /// TryGetPolyline accepts comes back as a PolylineCurve, whatever its original curve type.
        /// </summary>
        private Curve ConvertCurve(Curve curve, double refLat, double refLon, double refElev)
        {
            Polyline polyline;
            if (curve.TryGetPolyline(out polyline))
            {
                var controlPoints = new List<Point3d>();
                foreach (var pt in polyline)
                {
                    controlPoints.Add(ConvertPoint(pt, refLat, refLon, refElev));
                }
                return new PolylineCurve(controlPoints);
            }

            var nurbsCurve = curve.ToNurbsCurve();
            if (nurbsCurve != null)
            {
                var newCurve = nurbsCurve.Duplicate() as NurbsCurve;
                for (int i = 0; i < newCurve.Points.Count; i++)
                {
                    var cp = newCurve.Points[i];
                    var newPt = ConvertPoint(cp.Location, refLat, refLon, refElev);
                    newCurve.Points.SetPoint(i, newPt.X, newPt.Y, newPt.Z, cp.Weight);
                }
                return newCurve;
            }

            return curve;
        }

        /// <summary>
        /// Reads mesh vertices as Point3d and writes them back with SetVertex, keeping vertex order
        /// so that face indices still refer to the same corners.
        /// </summary>
        private Mesh ConvertMesh(Mesh mesh, double refLat, double refLon, double refElev)
        {
            var newMesh = mesh.DuplicateMesh();

            for (int i = 0; i < newMesh.Vertices.Count; i++)
            {
                var vertex = new Point3d(newMesh.Vertices[i]);
                var convertedVertex = ConvertPoint(vertex, refLat, refLon, refElev);
                newMesh.Vertices.SetVertex(i, convertedVertex);
            }

            newMesh.Normals.ComputeNormals();
            newMesh.Compact();

            return newMesh;
        }

        /// <summary>
        /// Tries three routes in order. First it meshes the brep, converts the mesh and rebuilds a
        /// faceted brep. If that fails, it converts each face's surface through its NURBS control
        /// points and joins the face breps. Failing both, it returns an unconverted copy.
        /// </summary>
        private Brep ConvertBrep(Brep brep, double refLat, double refLon, double refElev)
        {
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
            if (meshes != null && meshes.Length > 0)
            {
                var combinedMesh = new Mesh();
                foreach (var m in meshes)
                {
                    combinedMesh.Append(m);
                }

                var convertedMesh = ConvertMesh(combinedMesh, refLat, refLon, refElev);
                var newBrep = Brep.CreateFromMesh(convertedMesh, false);
                if (newBrep != null) return newBrep;
            }

            var brepFaces = new List<Brep>();
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i].DuplicateSurface();
                if (face != null)
                {
                    var convertedFace = ConvertSurface(face, refLat, refLon, refElev);
                    if (convertedFace != null)
                    {
                        var faceBrep = convertedFace.ToBrep();
                        if (faceBrep != null)
                        {
                            brepFaces.Add(faceBrep);
                        }
                    }
                }
            }

            if (brepFaces.Count > 0)
            {
                // The converted faces are already in local metres, so the 0.001 join tolerance is
                // in metres. When joining yields several pieces, only the first is returned.
                var joinedBreps = Brep.JoinBreps(brepFaces, 0.001);
                if (joinedBreps != null && joinedBreps.Length > 0)
                {
                    return joinedBreps[0];
                }
                return brepFaces[0];
            }

            return brep.DuplicateBrep();
        }

        /// <summary>
        /// Maps each control point of the surface's NURBS form and keeps its weight. Returns null
        /// when no NURBS form exists, and ConvertBrep then leaves that face out.
        /// </summary>
        private Surface ConvertSurface(Surface surface, double refLat, double refLon, double refElev)
        {
            var nurbsSurface = surface.ToNurbsSurface();
            if (nurbsSurface != null)
            {
                for (int u = 0; u < nurbsSurface.Points.CountU; u++)
                {
                    for (int v = 0; v < nurbsSurface.Points.CountV; v++)
                    {
                        var cp = nurbsSurface.Points.GetControlPoint(u, v);
                        var convertedPt = ConvertPoint(cp.Location, refLat, refLon, refElev);
                        nurbsSurface.Points.SetControlPoint(u, v, new ControlPoint(convertedPt, cp.Weight));
                    }
                }
                return nurbsSurface;
            }
            return null;
        }

        /// <summary>
        /// Follows the same rules as ParseLocalCoordinates, read as latitude and longitude in
        /// degrees plus elevation in metres. For example, "48.1,11.5" gives (48.1, 11.5, 0).
        /// </summary>
        private (double lat, double lon, double elev) ParseCoordinates(string coordString)
        {
            var parts = coordString.Trim().Split(',');

            if (parts.Length < 2)
                throw new ArgumentException("Invalid coordinate format. Expected: lat,lon or lat,lon,elev");

            double lat = double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            double lon = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
            double elev = parts.Length > 2 ? double.Parse(parts[2].Trim(), CultureInfo.InvariantCulture) : 0;

            return (lat, lon, elev);
        }

        /// <summary>
        /// Great-circle distance in metres on a sphere of mean Earth radius, from two
        /// latitude/longitude pairs in degrees. Using Atan2 of √a and √(1−a) keeps the result
        /// stable for points that are very close together or nearly opposite.
        /// </summary>
        private double HaversineDistance(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371000.0;

            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);

            double a = Math.Pow(Math.Sin(dLat / 2), 2) +
                      Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) *
                      Math.Pow(Math.Sin(dLon / 2), 2);

            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return R * c;
        }

        /// <summary>
        /// Initial great-circle bearing from the first point to the second, in radians clockwise
        /// from north and shifted into 0 to 2π. The shift does not change the sine and cosine that
        /// ConvertPoint takes. For identical points both Atan2 arguments are zero and the bearing
        /// is 0.
        /// </summary>
        private double CalculateBearing(double lat1, double lon1, double lat2, double lon2)
        {
            double lat1Rad = ToRadians(lat1);
            double lon1Rad = ToRadians(lon1);
            double lat2Rad = ToRadians(lat2);
            double lon2Rad = ToRadians(lon2);

            double dLon = lon2Rad - lon1Rad;

            double y = Math.Sin(dLon) * Math.Cos(lat2Rad);
            double x = Math.Cos(lat1Rad) * Math.Sin(lat2Rad) -
                      Math.Sin(lat1Rad) * Math.Cos(lat2Rad) * Math.Cos(dLon);

            double bearing = Math.Atan2(y, x);

            if (bearing < 0)
                bearing += 2 * Math.PI;

            return bearing;
        }

        private double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>
        /// Adds one menu entry whose text names the direction the component would switch to;
        /// clicking it runs ToggleMode.
        /// </summary>
        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            var item = new System.Windows.Forms.ToolStripMenuItem
            {
                Text = isLocationToLocal ? "Switch to: Local → Location" : "Switch to: Location → Local"
            };
            item.Click += ToggleMode;
            menu.Items.Add(item);
        }

        /// <summary>
        /// Flips the mode, relabels the parameters and expires the solution so the output is
        /// recomputed in the new direction. reference keeps its old value until that solve, and
        /// FindUpstreamReference reads it only while this switch is in Location → Local mode.
        /// </summary>
        private void ToggleMode(object sender, EventArgs e)
        {
            isLocationToLocal = !isLocationToLocal;
            UpdateParameterNames();
            ExpireSolution(true);
        }

        /// <summary>
        /// Only the mode is saved, under the key IsLocationToLocal; reference is not.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("IsLocationToLocal", isLocationToLocal);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // If the key is absent, TryGetBoolean leaves the field at its default of true. Labels
            // are refreshed next because the constructor registered the Location → Local names.
            reader.TryGetBoolean("IsLocationToLocal", ref isLocationToLocal);
            UpdateParameterNames();
            return base.Read(reader);
        }

        public override bool IsPreviewCapable
        {
            get { return true; }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.quarternary; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Resources.ScaleSwitch; }
        }

        /// <summary>
        /// Grasshopper identifies this component in saved files by this Guid, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("43AEB2E7-BF1D-45A2-BA17-0A33A2B71EAD"); }
        }
    }
}
