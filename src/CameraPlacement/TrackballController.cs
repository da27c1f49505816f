/*
 * Exposes three stored numbers as one vector output and takes no inputs, so the values change only
 * through the custom attributes created in CreateAttributes or through document loading. Write and
 * Read persist the three slider values and the first radio group under fixed keys, plus whatever
 * WriteDomains and ReadDomains store. After loading, Read asks the attributes to resynchronize
 * before handing off to the base class.
 */
using Grasshopper.Kernel;
using System;
using Rhino.Geometry;
using GH_IO.Serialization;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    // This component provides camera orientation values controlled through its integrated sliders

    public partial class Trackball_Controller : GH_Component
    {
        // Persistent control values
        public double SliderValue1 = 0;
        public double SliderValue2 = 0;
        public double SliderValue3 = 0;

        // Persistent radio button state arrays (3 buttons per group)
        public bool[] Radio1 = new bool[3];
        public bool[] Radio2 = new bool[3];

        /// <summary>
        /// Name and nickname are identical, and the last two strings place the component in the
        /// StreetDataInsight tab under the "7 | Utilities" panel.
        /// </summary>
        public Trackball_Controller() : base(
            "Camera | Trackball Controller",
            "Camera | Trackball Controller",
            "Provides virtual trackball camera control via integrated sliders or direct sphere manipulation.",
            "StreetDataInsight",
            "7 | Utilities"
        )
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddVectorParameter("Camera", "Camera", "Vector3d where X = Heading, Y = Pitch, Z = Roll (in degrees).", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Values pass through unchanged in slider order, with no range checks here; for
            // example, sliders at 30, -10 and 0 yield the vector (30, -10, 0).
            DA.SetData(0, new Vector3d(SliderValue1, SliderValue2, SliderValue3));
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("SliderValue1", SliderValue1);
            writer.SetDouble("SliderValue2", SliderValue2);
            writer.SetDouble("SliderValue3", SliderValue3);

            // Keys are indexed by position, so the three-element array is stored as Radio1_0,
            // Radio1_1 and Radio1_2.
            for (int i = 0; i < Radio1.Length; i++)
                writer.SetBoolean("Radio1_" + i, Radio1[i]);
            WriteDomains(writer);

            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // When a key is absent from the file, the matching field keeps its current value
            // instead of being reset.
            double val = 0;

            if (reader.TryGetDouble("SliderValue1", ref val)) SliderValue1 = val;
            if (reader.TryGetDouble("SliderValue2", ref val)) SliderValue2 = val;
            if (reader.TryGetDouble("SliderValue3", ref val)) SliderValue3 = val;

            for (int i = 0; i < Radio1.Length; i++)
            {
                bool rb = false;
                if (reader.TryGetBoolean("Radio1_" + i, ref rb)) Radio1[i] = rb;
            }

            ReadDomains(reader);
            // Ensure UI elements sync after load
            if (m_attributes is Trackball_Attributes attr)
                attr.SyncSliders();

            // Base data is read last, after the custom fields and the attribute sync, in the same
            // order Write uses.
            return base.Read(reader);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Resources.Trackball;

        /// <summary>
        /// Saved documents identify the component by this GUID, so changing it stops existing files
        /// from loading it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("78ae4dc2-5539-4ef5-a91b-e87be53fc1f7");

        public override void CreateAttributes()
        {
            // Read relies on this attributes type, through its type check, to resynchronize the
            // drawn controls after loading.
            m_attributes = new Trackball_Attributes(this);
        }
    }
}
