/*
 * Converts one number, read as an arc measure in degrees, to meters with
 * GeoUtils.ArcDegreesToMeters and sends the result to the single output.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using System;

namespace StreetDataInsight
{
    public class Haversine_MeasureDistance : GH_Component
    {
        public Haversine_MeasureDistance()
         : base("Haversine | Measure to Distance", "Measure to Distance",
            "Approximates a decimal factor representing degrees of arc on Earth to a distance in meters.",
            "StreetDataInsight", "03 | GeoMetrical")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Measure",
                "Ms",
                "The decimal factor value to be converted.",
                GH_ParamAccess.item);

            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Distance",
                "Dist",
                "The resulting distance value in meters.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double factor = 0.0;
            // A missing input or an exact 0 returns with no output at all, so 0 degrees gives an
            // empty result rather than 0 m. Negative values are passed on to the conversion.
            if (!DA.GetData(0, ref factor) || factor == 0.0)
                return;

            double result = GeoUtils.ArcDegreesToMeters(factor);

            DA.SetData(0, result);
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Haversine_MeasureDistance;
        public override Guid ComponentGuid => new Guid("d7ffae24-97d3-4821-b770-125c9b12cea1");
    }
}
