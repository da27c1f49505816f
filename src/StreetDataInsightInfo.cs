/*
 * Registers the plugin with Grasshopper. On construction it gives the "StreetDataInsight" ribbon
 * category an icon, the short name "SDI" and a symbol letter, then refreshes the ribbon. Its
 * properties give Grasshopper the library's name, icon, description, id, version and license.
 */
using Grasshopper.Kernel;
using StreetDataInsight.Properties;
using System;
using System.Drawing;

namespace StreetDataInsight
{
    public class StreetDataInsightInfo : GH_AssemblyInfo
    {
        public StreetDataInsightInfo()
        {
            // NativeResolver.EnsureRegistered runs first in the same try block. If it throws, the
            // category setup is skipped, and the empty catch lets the assembly load anyway.
            try
            {
                NativeResolver.EnsureRegistered();
                // The resource is read at 24×24. ToBitmap creates a separate bitmap, so it stays
                // usable after the icon is disposed.
                using (var icon = new Icon(Resources.SDI, 24, 24))
                {
                    Bitmap bitmap = icon.ToBitmap();
                    Grasshopper.Instances.ComponentServer.AddCategoryIcon("StreetDataInsight", bitmap);
                    // This string must match the category that components pass to their base
                    // constructor, as SphericalIsovist does, or the icon and short name do not
                    // apply.
                    Grasshopper.Instances.ComponentServer.AddCategoryShortName("StreetDataInsight", "SDI");
                    Grasshopper.Instances.ComponentServer.AddCategorySymbolName("StreetDataInsight", 'S');
                    Grasshopper.Kernel.GH_ComponentServer.UpdateRibbonUI();
                }
            }
            catch { }
        }
        public override string Name
        {
            get
            {
                return "StreetDataInsight";
            }
        }
        public override Bitmap Icon
        {
            get
            {
                // Every read of this property creates a new bitmap from the resource.
                using (var icon = new Icon(Resources.SDI, 24, 24))
                {
                    return icon.ToBitmap();
                }
            }
        }

        public override string Description
        {
            get
            {
                return "An " +
                    "" +
                    "experimental toolset for urban planners and architects, providing custom components to reconstruct, visualize, " +
                    "and process street environments, including geolocation, geospatial orientation, and georeferenced operations on " +
                    "street networks and blocks, while leveraging panoramic and spatial imagery data, computer vision, and the " +
                    "capabilities of Rhino, Grasshopper, and related frameworks.";
            }
        }
        /// <summary>
        /// Grasshopper identifies the library by this fixed id, so changing it makes it a different
        /// library.
        /// </summary>
        public override Guid Id
        {
            get
            {
                return new Guid("65c5b5d7-14b3-4b2e-89be-9848f3e1224f");
            }
        }

        public override string AuthorName
        {
            get
            {
                return "Jordan Sample | @jsample";
            }
        }
        public override string AuthorContact
        {
            get
            {
                return "jsample.support+SDI@mail.example";
            }
        }

        public override string AssemblyVersion => "1.1.1";

        public override Grasshopper.Kernel.GH_LibraryLicense License => Grasshopper.Kernel.GH_LibraryLicense.opensource;
    }
}
