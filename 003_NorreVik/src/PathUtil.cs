using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace NorreVik
{
    /// <summary>
    /// Path checks for capture and restore: every path a rule names is resolved inside the user's
    /// profile (Endpoints.SecondaryAddress) and compared without regard to case.
    /// </summary>
    internal static class PathUtil
    {
        private const string LongPathPrefix = "\\\\?\\";
        private const string ProfileToken = "%USERPROFILE%";
        private const string ProfileListKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\";

        /// <summary>
        /// The profile folder of the user whose SID is sid, from the machine's profile list. The
        /// token is the user's; it is only checked for validity here.
        /// </summary>
        internal static Endpoints GetUserProfilePaths(SafeAccessTokenHandle token, string sid, out string error)
        {
            error = null;
            try
            {
                if (token == null || token.IsInvalid || string.IsNullOrEmpty(sid))
                {
                    error = "no user token or SID";
                    return null;
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProfileListKey + sid, false))
                {
                    string profile = key != null ? key.GetValue("ProfileImagePath") as string : null;
                    if (string.IsNullOrEmpty(profile))
                    {
                        error = "no profile path for " + sid;
                        return null;
                    }
                    return new Endpoints { SecondaryAddress = Environment.ExpandEnvironmentVariables(profile).TrimEnd('\\') };
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The rule's pattern as a full path: "%USERPROFILE%\..." and relative patterns are taken
        /// under the profile; storageRoot is the profile folder.
        /// </summary>
        internal static bool TryResolveRelative(CaptureRule rule, Endpoints endpoints, out string sourcePath, out string storageRoot, out string error)
        {
            sourcePath = null;
            storageRoot = null;
            error = null;
            if (endpoints == null || string.IsNullOrEmpty(endpoints.SecondaryAddress))
            {
                error = "Benutzerprofil unbekannt";
                return false;
            }
            string pattern = (rule.Pattern ?? "").Trim();
            if (pattern.Length == 0)
            {
                error = "leere Regel";
                return false;
            }
            storageRoot = endpoints.SecondaryAddress;
            if (pattern.StartsWith(ProfileToken, StringComparison.OrdinalIgnoreCase))
                pattern = pattern.Substring(ProfileToken.Length).TrimStart('\\');
            else if (Path.IsPathRooted(pattern))
            {
                sourcePath = pattern;
                return true;
            }
            sourcePath = storageRoot + "\\" + pattern;
            return true;
        }

        /// <summary>
        /// The folder the rule's items are made relative to: the path up to its first wildcard
        /// segment, and for a file rule the folder that holds the file.
        /// </summary>
        internal static string TrimPathToRule(string path, CaptureRuleKind kind)
        {
            string[] segments = path.Split('\\');
            int count = 0;
            while (count < segments.Length && !HasInvalidPathChars(segments[count]))
                count++;
            if (count == segments.Length && kind != CaptureRuleKind.Folder)
                count--;
            return string.Join("\\", segments, 0, Math.Max(count, 1));
        }

        /// <summary>
        /// True when path, made full, lies in the profile folder or is it.
        /// </summary>
        internal static bool IsInsideProfile(string path, Endpoints endpoints, out string resolved)
        {
            resolved = null;
            if (endpoints == null || string.IsNullOrEmpty(endpoints.SecondaryAddress) || string.IsNullOrEmpty(path))
                return false;
            try
            {
                resolved = FromLongPath(Path.GetFullPath(ToLongPath(path)));
            }
            catch
            {
                return false;
            }
            return IsPathUnder(resolved, endpoints.SecondaryAddress);
        }

        /// <summary>
        /// The existing paths a pattern with * and ? segments stands for; folders only for a
        /// folder rule, files otherwise.
        /// </summary>
        internal static List<string> ExpandWildcardPaths(string path, bool folder)
        {
            string[] segments = path.Split('\\');
            List<string> current = new List<string> { segments[0] };
            for (int index = 1; index < segments.Length; index++)
            {
                string segment = segments[index];
                bool last = index == segments.Length - 1;
                List<string> next = new List<string>();
                foreach (string parent in current)
                {
                    if (!HasInvalidPathChars(segment))
                    {
                        next.Add(parent + "\\" + segment);
                        continue;
                    }
                    string longParent = ToLongPath(parent);
                    if (!Directory.Exists(longParent))
                        continue;
                    IEnumerable<string> names = last && !folder
                        ? Directory.EnumerateFiles(longParent, segment)
                        : Directory.EnumerateDirectories(longParent, segment);
                    next.AddRange(names.Select(name => parent + "\\" + Path.GetFileName(name)));
                }
                current = next;
            }
            return current.Where(p => folder ? Directory.Exists(ToLongPath(p)) : File.Exists(ToLongPath(p))).ToList();
        }

        internal static string ToLongPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith(LongPathPrefix, StringComparison.Ordinal) || Path.DirectorySeparatorChar != '\\')
                return path;
            return path.StartsWith("\\\\", StringComparison.Ordinal) ? LongPathPrefix + "UNC\\" + path.Substring(2) : LongPathPrefix + path;
        }

        internal static string FromLongPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                return path;
            string rest = path.Substring(LongPathPrefix.Length);
            return rest.StartsWith("UNC\\", StringComparison.OrdinalIgnoreCase) ? "\\\\" + rest.Substring(4) : rest;
        }

        /// <summary>
        /// True when path is root or lies below it, segment by segment.
        /// </summary>
        internal static bool IsPathUnder(string path, string root)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root))
                return false;
            string p = path.TrimEnd('\\');
            string r = root.TrimEnd('\\');
            return p.Equals(r, StringComparison.OrdinalIgnoreCase) || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the segment holds a wildcard (* or ?), so it must be expanded.
        /// </summary>
        internal static bool HasInvalidPathChars(string segment)
        {
            return segment != null && segment.IndexOfAny(new[] { '*', '?' }) >= 0;
        }

        /// <summary>
        /// Matches a name against a pattern with * and ?, ignoring case.
        /// </summary>
        internal static bool MatchesPattern(string name, string pattern)
        {
            if (name == null || pattern == null)
                return false;
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// Entries capture and restore leave alone.
    /// </summary>
    internal static class SystemFilter
    {
        /// <summary>
        /// A link or junction: following it could lead out of the profile.
        /// </summary>
        internal static bool IsLink(string path, FileAttributes attributes)
        {
            return (attributes & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// Links, system files and devices are skipped when capturing.
        /// </summary>
        internal static bool IsSkippedOnCapture(string path, FileAttributes attributes)
        {
            return (attributes & (FileAttributes.ReparsePoint | FileAttributes.System | FileAttributes.Device)) != 0;
        }
    }
}
