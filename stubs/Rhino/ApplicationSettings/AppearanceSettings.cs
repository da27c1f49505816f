// Stand-in for RhinoCommon's appearance settings (Rhino.ApplicationSettings.AppearanceSettings), written from
// StreetDataInsight's callers: the viewport background colour, a global Rhino setting.
using System.Drawing;

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        /// <summary>
        /// A fixed grey here; in Rhino this follows the current application setting.
        /// </summary>
        public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(190, 190, 190);
    }
}
