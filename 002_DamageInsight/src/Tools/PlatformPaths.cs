using System;
using System.IO;
using System.Linq;

namespace DamageInsight.Tools
{
    /// <summary>The operating-system branches, kept in one place: how a folder is written as a
    /// file URL, and where the system's font folders are.</summary>
    public static class PlatformPaths
    {
        /// <summary>
        /// Only Windows uses a backslash as the separator, so this tells it apart from every other
        /// system.
        /// </summary>
        public static bool IsWindows => Path.DirectorySeparatorChar == '\\';

        /// <summary>A folder as a file URL. On Windows the backslashes become forward slashes;
        /// elsewhere percent-encoding goes on each path segment and never on the separators.</summary>
        public static string FolderUrl(string folder, bool windows)
        {
            return windows
                ? "file:///" + folder.Replace('\\', '/')
                : "file://" + string.Join("/", folder.Split('/').Select(Uri.EscapeDataString).ToArray());
        }

        public static string[] FontFolders(bool windows)
        {
            // These folders are returned without checking that they exist.
            return windows
                ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts") }
                : new[]
                {
                    "/System/Library/Fonts", "/System/Library/Fonts/Supplemental", "/Library/Fonts",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library", "Fonts")
                };
        }
    }
}
