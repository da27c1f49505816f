using System;
using System.IO;
using System.Text.RegularExpressions;

namespace StreetDataInsight
{
    /// Plugin-wide helpers: the plugin's data folder and address clean-up for Nominatim requests.
    public static class StreetDataInsightUtils
    {
        /// Absolute path of a subfolder of the plugin's data folder (%LOCALAPPDATA%\StreetDataInsight\<relSubPath>),
        /// created if it does not exist yet.
        public static string ResolvePluginSubFolder(string relSubPath)
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StreetDataInsight",
                relSubPath);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// Address text as sent to Nominatim and used as cache key: trimmed, every run of whitespace one space.
        public static string SanitizeAddress(string address)
        {
            return Regex.Replace(address ?? string.Empty, @"\s+", " ").Trim();
        }
    }
}
