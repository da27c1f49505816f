using System.Drawing;
using System.Globalization;
using global::System.CodeDom.Compiler;
using global::System.ComponentModel;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;

#nullable enable
namespace StreetDataInsight.Properties;

/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
[DebuggerNonUserCode]
[CompilerGenerated]
internal class Resources
{
    private static global::System.Resources.ResourceManager? resourceMan;

    private static CultureInfo? resourceCulture;

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap OSM_StreetNetwork => (Bitmap)ResourceManager.GetObject("OSM_StreetNetwork", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap AutoComplete => (Bitmap)ResourceManager.GetObject("AutoComplete", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Block4Split => (Bitmap)ResourceManager.GetObject("Block4Split", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap BlockSelector => (Bitmap)ResourceManager.GetObject("BlockSelector", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap BoundBuilder => (Bitmap)ResourceManager.GetObject("BoundBuilder", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Camera2Dir => (Bitmap)ResourceManager.GetObject("Camera2Dir", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_0 => (Bitmap)ResourceManager.GetObject("CJ_0", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_1 => (Bitmap)ResourceManager.GetObject("CJ_1", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_2 => (Bitmap)ResourceManager.GetObject("CJ_2", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_3 => (Bitmap)ResourceManager.GetObject("CJ_3", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_4 => (Bitmap)ResourceManager.GetObject("CJ_4", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_5 => (Bitmap)ResourceManager.GetObject("CJ_5", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_6 => (Bitmap)ResourceManager.GetObject("CJ_6", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CJ_7 => (Bitmap)ResourceManager.GetObject("CJ_7", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Close_Toolbar_20x20 => (Bitmap)ResourceManager.GetObject("Close_Toolbar_20x20", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Close_Toolbar_Active_20x20 => (Bitmap)ResourceManager.GetObject("Close_Toolbar_Active_20x20", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Converging_Crossroads => (Bitmap)ResourceManager.GetObject("Converging_Crossroads", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CustomGnomonic => (Bitmap)ResourceManager.GetObject("CustomGnomonic", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap CustomMaterial => (Bitmap)ResourceManager.GetObject("CustomMaterial", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap DepthMap => (Bitmap)ResourceManager.GetObject("DepthMap", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Dir2Camera => (Bitmap)ResourceManager.GetObject("Dir2Camera", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Diverging_Crossroads => (Bitmap)ResourceManager.GetObject("Diverging_Crossroads", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Drape => (Bitmap)ResourceManager.GetObject("Drape", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap EdgeDetector => (Bitmap)ResourceManager.GetObject("EdgeDetector", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap EquirectangularUV => (Bitmap)ResourceManager.GetObject("EquirectangularUV", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap FrameRange => (Bitmap)ResourceManager.GetObject("FrameRange", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Gnomonic => (Bitmap)ResourceManager.GetObject("Gnomonic", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_0 => (Bitmap)ResourceManager.GetObject("GP_0", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_1 => (Bitmap)ResourceManager.GetObject("GP_1", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_2 => (Bitmap)ResourceManager.GetObject("GP_2", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_3 => (Bitmap)ResourceManager.GetObject("GP_3", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_4 => (Bitmap)ResourceManager.GetObject("GP_4", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_5 => (Bitmap)ResourceManager.GetObject("GP_5", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_6 => (Bitmap)ResourceManager.GetObject("GP_6", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap GP_7 => (Bitmap)ResourceManager.GetObject("GP_7", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Graph_Linear_16x16 => (Bitmap)ResourceManager.GetObject("Graph_Linear_16x16", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Grid_Photos => (Bitmap)ResourceManager.GetObject("Grid_Photos", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Haversine_DistanceMeasure => (Bitmap)ResourceManager.GetObject("Haversine_DistanceMeasure", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Haversine_DivLength => (Bitmap)ResourceManager.GetObject("Haversine_DivLength", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Haversine_GeoDistance => (Bitmap)ResourceManager.GetObject("Haversine_GeoDistance", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Haversine_MeasureDistance => (Bitmap)ResourceManager.GetObject("Haversine_MeasureDistance", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap HeadingAligner => (Bitmap)ResourceManager.GetObject("HeadingAligner", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap HeadingAssistant => (Bitmap)ResourceManager.GetObject("HeadingAssistant", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Helmert => (Bitmap)ResourceManager.GetObject("Helmert", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Histogram => (Bitmap)ResourceManager.GetObject("Histogram", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap ImageArray => (Bitmap)ResourceManager.GetObject("ImageArray", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap InverseGnomonic => (Bitmap)ResourceManager.GetObject("InverseGnomonic", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap IsoVist3D => (Bitmap)ResourceManager.GetObject("IsoVist3D", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Joystick => (Bitmap)ResourceManager.GetObject("Joystick", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap KMZ_CurveDecoder => (Bitmap)ResourceManager.GetObject("KMZ_CurveDecoder", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap KP => (Bitmap)ResourceManager.GetObject("KP", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Make2DEquirectangular => (Bitmap)ResourceManager.GetObject("Make2DEquirectangular", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Make2DTinyPlanet => (Bitmap)ResourceManager.GetObject("Make2DTinyPlanet", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap MultiView => (Bitmap)ResourceManager.GetObject("MultiView", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Ortho => (Bitmap)ResourceManager.GetObject("Ortho", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap OSM_CityBlockBuilder => (Bitmap)ResourceManager.GetObject("OSM_CityBlockBuilder", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap OSM_GeocodingRequester => (Bitmap)ResourceManager.GetObject("OSM_GeocodingRequester", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap OSM_GeoLocationRequester => (Bitmap)ResourceManager.GetObject("OSM_GeoLocationRequester", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Overlay => (Bitmap)ResourceManager.GetObject("Overlay", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PathClipper => (Bitmap)ResourceManager.GetObject("PathClipper", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PathInspector => (Bitmap)ResourceManager.GetObject("PathInspector", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PC_Attributes => (Bitmap)ResourceManager.GetObject("PC_Attributes", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PC_Importer => (Bitmap)ResourceManager.GetObject("PC_Importer", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PC_Reduce => (Bitmap)ResourceManager.GetObject("PC_Reduce", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PencilPerspective => (Bitmap)ResourceManager.GetObject("PencilPerspective", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Perp_Heading => (Bitmap)ResourceManager.GetObject("Perp_Heading", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PerspectiveRectifier => (Bitmap)ResourceManager.GetObject("PerspectiveRectifier", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Photoshop => (Bitmap)ResourceManager.GetObject("Photoshop", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap PopulateArea => (Bitmap)ResourceManager.GetObject("PopulateArea", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap ReadJSON => (Bitmap)ResourceManager.GetObject("ReadJSON", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap RecorridoSV => (Bitmap)ResourceManager.GetObject("RecorridoSV", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap RelationsFilter => (Bitmap)ResourceManager.GetObject("RelationsFilter", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Rhino => (Bitmap)ResourceManager.GetObject("Rhino", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap RouteDraftCleaner => (Bitmap)ResourceManager.GetObject("RouteDraftCleaner", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap ScaleSwitch => (Bitmap)ResourceManager.GetObject("ScaleSwitch", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Icon.
    /// </summary>
    internal static Icon SDI => (Icon)ResourceManager.GetObject("SDI", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Serial_Heading => (Bitmap)ResourceManager.GetObject("Serial_Heading", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap SS_Route => (Bitmap)ResourceManager.GetObject("SS_Route", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Swap => (Bitmap)ResourceManager.GetObject("Swap", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Syntax_Intersector => (Bitmap)ResourceManager.GetObject("Syntax_Intersector", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap TimeSynced => (Bitmap)ResourceManager.GetObject("TimeSynced", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap TinyPlanet => (Bitmap)ResourceManager.GetObject("TinyPlanet", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Trackball => (Bitmap)ResourceManager.GetObject("Trackball", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap URL_Builder => (Bitmap)ResourceManager.GetObject("URL_Builder", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap URL_Deconstructor => (Bitmap)ResourceManager.GetObject("URL_Deconstructor", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap VideoSplit => (Bitmap)ResourceManager.GetObject("VideoSplit", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap Viewer => (Bitmap)ResourceManager.GetObject("Viewer", resourceCulture);

    /// <summary>
    ///   Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static Bitmap ViewportBound => (Bitmap)ResourceManager.GetObject("ViewportBound", resourceCulture);

    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if (ReferenceEquals(resourceMan, null))
            {
                global::System.Resources.ResourceManager resourceManager = (resourceMan = new global::System.Resources.ResourceManager("StreetDataInsight.Properties.Resources", typeof(Resources).Assembly));
            }

            return resourceMan;
        }
    }

    /// <summary>
    ///   Overrides the current thread's CurrentUICulture property for all
    ///   resource lookups using this strongly typed resource class.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo? Culture
    {
        get
        {
            return resourceCulture;
        }
        set
        {
            resourceCulture = value;
        }
    }
}
