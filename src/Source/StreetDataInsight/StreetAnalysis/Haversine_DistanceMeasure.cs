/*
 * A Grasshopper component that reads an optional distance in meters, passes it to
 * GeoUtils.MetersToArcDegrees and outputs the returned factor in decimal degrees.
 */
using Grasshopper.Kernel;
using StreetDataInsight.Properties;
using System;
using System.Drawing;

namespace StreetDataInsight
{
    /// <summary>
    /// Provides a component that converts a distance in meters to an approximate factor
    /// expressed in decimal degrees of arc on Earth.
    /// </summary>
    public class Haversine_DistanceMeasure : GH_Component
    {
        public Haversine_DistanceMeasure()
          : base("Haversine | Distance to Measure", "Distance to Measure",
            "Approximates a distance in meters to a decimal factor representing degrees of arc on Earth.",
            "StreetDataInsight", "03 | GeoMetrical")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Distance", "Dist", "The distance value in meters to be converted.", GH_ParamAccess.item);
            // Being optional, an unconnected input lets SolveInstance run and exit quietly rather
            // than having the input report missing data.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Measure", "Ms", "The resulting factor expressed in decimal degrees.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double distance = 0.0;
            // A failed read or a distance of exactly zero returns before SetData, so the output
            // stays empty instead of showing 0; negative distances still pass through.
            if (!DA.GetData(0, ref distance) || distance == 0) return;

            double measure = GeoUtils.MetersToArcDegrees(distance);
            DA.SetData(0, measure);
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => StreetDataInsight.Properties.Resources.Haversine_DistanceMeasure;
        /// <summary>
        /// Saved definitions find this component by its GUID, so changing it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b67b26a9-f016-4a3d-b1d3-cf7bde1be5b8");
    }
}
