/*
 * Detects whether an executable path lies inside an MSIX package folder. It splits the path on
 * either slash and tests each segment against a folder-name pattern. The first match yields the
 * name and version, and its path is rebuilt up to and including that segment. Any exception gives
 * false.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValnoTix.Storage.Reporting
{
    public static class MsixPathHelper
    {
        /// <summary>
        /// Example: "Foo_1.0_x64__abcdefghijklm" yields name "Foo" and version "1.0". The version
        /// must start with a digit, and the name cannot contain an underscore.
        /// </summary>
        private static readonly Regex PackageFolderRegex = new Regex(@"^(?<name>[^_]+)_(?<version>[0-9][^_]*)_[^_]+__[a-z0-9]{13}$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Determines whether the executable path is inside an MSIX package folder.
        /// If true, sets identityName, version, and packageFolderPath (the folder containing manifest).
        /// </summary>
        public static bool TryParsePackageSegment(string executablePath,
                                                out string identityName,
                                                out string version,
                                                out string packageFolderPath)
        {
            identityName = version = packageFolderPath = null;
            bool isMsix = false;

            if (string.IsNullOrEmpty(executablePath))
                return false;

            try
            {
                var segments = executablePath.Split('\\', '/');
                for (int i = 0; i < segments.Length; i++)
                {
                    var m = PackageFolderRegex.Match(segments[i]);
                    if (m.Success)
                    {
                        identityName = m.Groups["name"].Value;
                        version = m.Groups["version"].Value;
                        // This always joins with backslashes, so forward-slash input comes back
                        // backslash-separated.
                        packageFolderPath = string.Join(@"\", segments.Take(i + 1));
                        isMsix = true;
                        break;
                    }
                }
            }
            catch { /* swallow and return false */ }

            return isMsix;
        }
    }
}
