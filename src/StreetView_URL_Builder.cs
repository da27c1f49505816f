/*
 * Turns text coordinates plus optional heading and pitch numbers into Street View links on
 * maps.google.com, one per location item, keeping the location tree's branch layout. SolveInstance
 * reads the three input trees and flattens each into nested lists with TreeToNestedList. It gives
 * heading, pitch and field of view defaults through FillDefaults, then walks branches and items,
 * reusing the last heading or pitch branch and item when those inputs are shorter. Each location
 * goes through ParseCoordinates, and a rejected item still gets a null slot so output indices stay
 * aligned with input indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using OpenCvSharp;

namespace StreetDataInsight
{
    public class URL_Builder : GH_Component
    {
        private const double DEFAULT_HEADING = 360.0;
        private const double DEFAULT_PITCH = 0.0;
        private const double DEFAULT_FOV = 90.0;
        /// <summary>
        /// Written as the first cbp field of every URL; no input changes it.
        /// </summary>
        private const int DEFAULT_ZOOM = 18;

        public URL_Builder()
          : base("StreetView | URL Builder", "URL Builder",
              "Constructs URL query strings for Google Street View.",
              "StreetDataInsight", "04 | StreetView")
        {
        }

        /// <summary>
        /// All inputs use tree access, so SolveInstance runs once for the whole data set and does
        /// its own branch matching.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Location", "Loc", "The coordinates in the format \"latitude,longitude\" to visit the nearest available panorama.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Heading", "Hdg", "The compass heading of the camera in degrees, accepted values range from 0 to 360 (Default is 360).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Pitch", "Pitch", "The pitch angle of the camera with respect to the Street View vehicle (Default is 0).", GH_ParamAccess.tree);

            // Set optional for all
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("URL", "URL", "Constructed query URLs.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_String> locationTree = new GH_Structure<GH_String>();
            GH_Structure<GH_Number> headingTree = new GH_Structure<GH_Number>();
            GH_Structure<GH_Number> pitchTree = new GH_Structure<GH_Number>();

            DA.GetDataTree(0, out locationTree);
            DA.GetDataTree(1, out headingTree);
            DA.GetDataTree(2, out pitchTree);

            // A missing or empty location tree ends the solve before any output is set, even if
            // heading or pitch were supplied.
            if (locationTree == null || locationTree.IsEmpty)
                return;

            var locations = TreeToNestedList(locationTree);
            var headings = TreeToNestedList(headingTree);
            var pitches = TreeToNestedList(pitchTree);
            // srfPoints holds one empty branch and fovs starts empty, so after FillDefaults the
            // field of view is one branch holding 90. Both still count toward maxBranches and the
            // per-branch count.
            var srfPoints = new List<List<string>> { new List<string>() };
            var fovs = new List<List<double?>>();

            // Apply defaults for heading, pitch and field of view
            headings = FillDefaults(headings, DEFAULT_HEADING);
            pitches = FillDefaults(pitches, DEFAULT_PITCH);
            fovs = FillDefaults(fovs, DEFAULT_FOV);

            GH_Structure<GH_String> output = new GH_Structure<GH_String>();

            // The widest input decides the branch count. With three location branches and one
            // heading branch, heading branch 0 is reused for branches 1 and 2.
            int maxBranches = new[] { locations.Count, srfPoints.Count, headings.Count, pitches.Count, fovs.Count }.Max();

            for (int iBranch = 0; iBranch < maxBranches; iBranch++)
            {
                var locSublist = (iBranch < locations.Count) ? locations[iBranch] : new List<string>();
                var srfSublist = (iBranch < srfPoints.Count) ? srfPoints[iBranch] : new List<string>();
                var hdgSublist = (iBranch < headings.Count) ? headings[iBranch] : headings[headings.Count - 1];
                var pchSublist = (iBranch < pitches.Count) ? pitches[iBranch] : pitches[pitches.Count - 1];
                var fovSublist = (iBranch < fovs.Count) ? fovs[iBranch] : new List<double?>();

                // Output branches copy the location tree's paths by position, such as {0;2}. A
                // plain index path is used only when another input has more branches than the
                // locations.
                GH_Path branchPath = iBranch < locationTree.PathCount ? locationTree.Paths[iBranch] : new GH_Path(iBranch);

                int count = new[] { locSublist.Count, srfSublist.Count, hdgSublist.Count, pchSublist.Count, fovSublist.Count }.Max();
                // An empty branch is still created so the output keeps the input's branch
                // structure.
                if (count == 0)
                {
                    output.EnsurePath(branchPath);
                    continue;
                }

                for (int item = 0; item < count; item++)
                {
                    // The index is clamped to the last entry, so headings [0, 90] with four
                    // locations give 0, 90, 90, 90. Null entries fall back to the defaults on the
                    // next lines.
                    double? hdgValue = hdgSublist.Count > 0 ? hdgSublist[Math.Min(item, hdgSublist.Count - 1)] : null;
                    double? pchValue = pchSublist.Count > 0 ? pchSublist[Math.Min(item, pchSublist.Count - 1)] : null;
                    double heading = hdgValue.HasValue ? hdgValue.Value : DEFAULT_HEADING;
                    double pitch = pchValue.HasValue ? pchValue.Value : DEFAULT_PITCH;
                    // The sign is inverted before it goes into the URL, so an input pitch of 10 is
                    // written as -10.
                    pitch = -pitch;
                    // FOV is read per item without clamping. Any item past the fov list uses
                    // DEFAULT_FOV, which is the only value that list can hold here.
                    double fov = (item < fovSublist.Count && fovSublist[item].HasValue) ? fovSublist[item].Value : DEFAULT_FOV;
                    string url = null;

                    // --- Latitude/Longitude = Coordinates ---
                    double lat, lon;
                    if (item < locSublist.Count && !string.IsNullOrEmpty(locSublist[item]) &&
                        ParseCoordinates(locSublist[item], out lat, out lon))
                    {
                        // Invariant culture keeps a dot as the decimal separator, since commas
                        // separate the fields. Example: "40.7,-74.0" with heading 90 and pitch 10
                        // gives cbll=40.7,-74&cbp=18,90,0,90,-10.
                        url = string.Format(CultureInfo.InvariantCulture,
                                "https://maps.google.com/maps?layer=c&cbll={0},{1}&cbp={2},{3},0,{4},{5}",
                                lat, lon, DEFAULT_ZOOM, heading, fov, pitch);
                    }

                    // Inserting null at the item index keeps missing or unparsable locations as
                    // empty slots, so output item n matches location item n.
                    if (url != null)
                        output.Insert(new GH_String(url), branchPath, item);
                    else
                        output.Insert(null, branchPath, item);
                }
            }

            DA.SetDataTree(0, output);
        }

        /// <summary>
        /// Copies each branch, in path order, into a list of raw strings. Null items become null
        /// strings, which SolveInstance treats as invalid locations.
        /// </summary>
        private List<List<string>> TreeToNestedList(GH_Structure<GH_String> tree)
        {
            var result = new List<List<string>>();
            if (tree == null)
                return result;
            for (int i = 0; i < tree.PathCount; i++)
            {
                var branch = tree.Branches[i];
                var sublist = new List<string>();
                foreach (var item in branch)
                {
                    sublist.Add(item?.Value);
                }
                result.Add(sublist);
            }
            return result;
        }

        /// <summary>
        /// Same walk as the text overload, but null numbers stay null so SolveInstance can
        /// substitute the default per item.
        /// </summary>
        private List<List<double?>> TreeToNestedList(GH_Structure<GH_Number> tree)
        {
            var result = new List<List<double?>>();
            if (tree == null)
                return result;
            for (int i = 0; i < tree.PathCount; i++)
            {
                var branch = tree.Branches[i];
                var sublist = new List<double?>();
                foreach (var item in branch)
                {
                    sublist.Add(item != null ? item.Value : (double?)null);
                }
                result.Add(sublist);
            }
            return result;
        }

        /// <summary>
        /// Every returned branch has at least one value, which SolveInstance relies on when it
        /// reuses the last heading or pitch branch. Null or all-empty input collapses to one branch
        /// holding the default. Otherwise only empty branches are replaced, and null items inside
        /// non-empty branches are left for later handling.
        /// </summary>
        private List<List<double?>> FillDefaults(List<List<double?>> param, double defaultValue)
        {
            // Defensive: if param is null or all inner lists are empty, return default
            bool allEmpty = param == null || param.All(sub => sub == null || sub.Count == 0);
            if (param == null || param.Count == 0 || allEmpty)
                return new List<List<double?>> { new List<double?> { defaultValue } };
            var filled = new List<List<double?>>();
            foreach (var sub in param)
            {
                if (sub == null || sub.Count == 0)
                    filled.Add(new List<double?> { defaultValue });
                else
                    filled.Add(sub);
            }
            return filled;
        }

        /// <summary>
        /// Accepts exactly one comma and parses both parts with invariant culture. Anything else,
        /// including text that makes double.Parse throw, returns false with both outputs left as
        /// NaN.
        /// </summary>
        private bool ParseCoordinates(string coordStr, out double lat, out double lon)
        {
            lat = double.NaN;
            lon = double.NaN;
            try
            {
                var parts = coordStr.Split(',');
                if (parts.Length != 2) return false;
                double lat_value = double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
                double lon_value = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
                // An out-of-range pair is tried once more with the values swapped. "120,30"
                // becomes lat 30, lon 120 and is accepted, while "200,100" fails both ways and
                // returns false.
                if (Math.Abs(lat_value) > 90 || Math.Abs(lon_value) > 180)
                {
                    // Swap if needed
                    double tmp = lat_value;
                    lat_value = lon_value;
                    lon_value = tmp;
                    if (Math.Abs(lat_value) > 90 || Math.Abs(lon_value) > 180)
                        return false;
                }
                lat = lat_value;
                lon = lon_value;
                return true;
            }
            catch { return false; }
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.URL_Builder;

        public override Guid ComponentGuid => new Guid("1a1dd549-3d1f-410b-9315-39a5b58fb074");
    }
}
