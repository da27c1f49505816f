/*
 * Computes the distance in meters between two locations given in any form that
 * GeoUtils.TryParseGeoPoint accepts. Both inputs are read as generic objects, parsed into points
 * one after the other, and passed to GeoUtils.HaversineDistance. Any missing input or parse
 * failure ends the solve without output.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace StreetDataInsight
{
    public class Haversine_GeoDistance : GH_Component
    {
        public Haversine_GeoDistance()
         : base("Haversine | GeoDistance", "GeoDistance",
            "Approximates the distance between two sets of geographic coordinates using the Haversine formula.",
            "StreetDataInsight", "03 | GeoMetrical")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Location A",
                "LocA",
                "The first set of geographic coordinates in the format (latitude, longitude).",
                GH_ParamAccess.item);

            pManager.AddGenericParameter(
                "Location B",
                "LocB",
                "The second set of geographic coordinates in the format (latitude, longitude).",
                GH_ParamAccess.item);

            // Both inputs are optional so an unconnected component does not raise an error; the
            // solve simply returns when either one is missing.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Distance",
                "Dist",
                "The calculated distance in meters.",
                GH_ParamAccess.item);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- Identify inputs ---
            object rawInput0 = null;
            object rawInput1 = null;

            bool gotInput = DA.GetData(0, ref rawInput0);
            bool gotInput2 = DA.GetData(1, ref rawInput1);

            // A missing or null input ends the solve without a message, which leaves the Distance
            // output empty.
            if (!gotInput || !gotInput2 || rawInput0 == null || rawInput1 == null)
                return;

            // --- Parse first input ---
            Point3d p1;
            // A parse failure raises a warning prefixed with the input name, so the user can tell
            // which location was rejected. Location B is not parsed at all if A fails.
            if (!GeoUtils.TryParseGeoPoint(rawInput0, out p1, out var msg1))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Location A: {msg1}");
                return;
            }

            // --- Parse second input ---
            Point3d p2;
            if (!GeoUtils.TryParseGeoPoint(rawInput1, out p2, out var msg2))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Location B: {msg2}");
                return;
            }

            // --- Compute Haversine ---
            double dist = GeoUtils.HaversineDistance(p1, p2);

            DA.SetData(0, dist);
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Haversine_GeoDistance;
        public override Guid ComponentGuid => new Guid("f8b26517-88fa-4f32-af84-6f6c1ffa4af2");
    }
}
