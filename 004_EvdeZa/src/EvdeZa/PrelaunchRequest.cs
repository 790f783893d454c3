/*
 * Carries one launch entry to a separate launcher process through a single command-line argument.
 * BuildLauncherArguments packs the setting id, the entry index and a Base64-encoded JSON object of
 * the other fields into one string. TryParse splits such a string back into a new instance,
 * reading the same JSON keys. Both methods use the same prefix, separator and key lookups, so a
 * change to one must be matched in the other. EffectiveArguments and DisplayName derive values
 * from a filled-in request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace EvdeZa
{
    public class PrelaunchRequest
    {
        public const string ArgumentPrefix = "prelaunch;";
        /// <summary>
        /// Full path of the launcher executable, kept next to the argument format it receives.
        /// </summary>
        public const string LauncherExecutablePath = @"C:\Program Files\ValnoTix\ValnoTix Agent\ValnoTix Workspace Refresh.exe";

        private string settingId;
        private int entryIndex;
        private string targetPath;
        private string arguments;
        private string workingDirectory;
        private string shortcutName;
        private bool hasPrelaunch;
        private bool hasPostlaunch;
        /// <summary>
        /// ExtraArguments is not in the packed JSON, so it does not survive a round trip through
        /// BuildLauncherArguments and TryParse.
        /// </summary>
        private string extraArguments;

        public PrelaunchRequest()
        {
            // The constructor seeds HasPrelaunch from a lookup. TryParse keeps that seeded value
            // when the JSON has no prelaunch key or holds null for it.
            this.hasPrelaunch = IntLookup.pu(1) != 0;
        }

        public string SettingId
        {
            get { return this.settingId; }
            set { this.settingId = value; }
        }

        public int EntryIndex
        {
            get { return this.entryIndex; }
            set { this.entryIndex = value; }
        }

        public string TargetPath
        {
            get { return this.targetPath; }
            set { this.targetPath = value; }
        }

        public string Arguments
        {
            get { return this.arguments; }
            set { this.arguments = value; }
        }

        public string WorkingDirectory
        {
            get { return this.workingDirectory; }
            set { this.workingDirectory = value; }
        }

        public string ShortcutName
        {
            get { return this.shortcutName; }
            set { this.shortcutName = value; }
        }

        public bool HasPrelaunch
        {
            get { return this.hasPrelaunch; }
            set { this.hasPrelaunch = value; }
        }

        public bool HasPostlaunch
        {
            get { return this.hasPostlaunch; }
            set { this.hasPostlaunch = value; }
        }

        public string ExtraArguments
        {
            get { return this.extraArguments; }
            set { this.extraArguments = value; }
        }

        public string EffectiveArguments
        {
            get
            {
                // Joins Arguments and ExtraArguments with a looked-up separator, adding it only
                // when both sides are non-empty. For example, Arguments null and ExtraArguments
                // "-x" give "-x", and Arguments "-a" with empty ExtraArguments give "-a".
                string args = this.Arguments ?? "";
                if (string.IsNullOrEmpty(this.ExtraArguments))
                {
                    return args;
                }
                else
                {
                    if (args.Length == 0)
                    {
                        return this.ExtraArguments;
                    }
                    else
                    {
                        return args + ResourceStringTable.LookupString(9505) + this.ExtraArguments;
                    }
                }
            }
        }

        public string DisplayName
        {
            get
            {
                // A non-empty ShortcutName wins. Otherwise the target's file name without its
                // extension is used, so "C:\apps\tool.exe" gives "tool".
                if (!string.IsNullOrEmpty(this.ShortcutName))
                {
                    return this.ShortcutName;
                }
                try
                {
                    return Path.GetFileNameWithoutExtension(this.TargetPath ?? "");
                }
                catch
                {
                    // If the path call throws on the input, the raw TargetPath (or "") is
                    // returned, so this property does not throw.
                    return this.TargetPath ?? "";
                }
            }
        }

        /// <summary>
        /// Takes every field as a parameter and writes null strings as empty strings. The result is
        /// prefix, settingId, separator, entryIndex, separator, Base64 payload.
        /// </summary>
        public static string BuildLauncherArguments(string settingId, int entryIndex, string targetPath, string arguments, string workingDirectory, string shortcutName, bool hasPrelaunch, bool hasPostlaunch)
        {
            JObject json;
            json = new JObject();
            json[ResourceStringTable.LookupString(9073)] = targetPath ?? "";
            json[ResourceStringTable.LookupString(8399)] = arguments ?? "";
            json[ResourceStringTable.LookupString(8434)] = workingDirectory ?? "";
            json[ResourceStringTable.LookupString(8432)] = shortcutName ?? "";
            json[ResourceStringTable.LookupString(8416)] = hasPrelaunch;
            json[ResourceStringTable.LookupString(8428)] = hasPostlaunch;

            // Compact UTF-8 JSON in Base64 keeps quotes and spaces out of the payload, whatever
            // the field values contain.
            string jsonText = json.ToString(Formatting.None);
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonText));
            // settingId is written as is. If it contains the separator, TryParse would end the id
            // at that point.
            return ResourceStringTable.LookupString(8215) + settingId + ResourceStringTable.LookupString(8220) + entryIndex.ToString() + ResourceStringTable.LookupString(8220) + encoded;
        }

        /// <summary>
        /// Reads back an argument made by BuildLauncherArguments: the setting id runs to the first
        /// separator, the entry index to the second, and the rest is the Base64 JSON. Returns null
        /// when the argument does not have that form.
        /// </summary>
        public static PrelaunchRequest TryParse(string argument)
        {
            try
            {
                string prefix = ResourceStringTable.LookupString(8215);
                string separator = ResourceStringTable.LookupString(8220);
                if (argument == null || !argument.StartsWith(prefix, StringComparison.Ordinal))
                    return null;

                // The first search starts after the prefix and the second after the first
                // separator. If either is missing, second is -1 and null is returned. For example,
                // were the prefix "p" and the separator ";", then "pA;3;xyz" gives first 2, second
                // 4, id "A", index "3" and payload "xyz".
                int first = argument.IndexOf(separator, prefix.Length, StringComparison.Ordinal);
                int second = first < 0 ? -1 : argument.IndexOf(separator, first + separator.Length, StringComparison.Ordinal);
                if (second < 0)
                    return null;

                PrelaunchRequest request = new PrelaunchRequest();
                request.SettingId = argument.Substring(prefix.Length, first - prefix.Length);
                // int.Parse throws on a non-numeric or overflowing index, and the catch turns that
                // into null.
                request.EntryIndex = int.Parse(argument.Substring(first + separator.Length, second - first - separator.Length));

                // Everything after the second separator is the payload, including any further
                // separators. Bad Base64 or bad JSON also ends in the catch.
                JObject json = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(argument.Substring(second + separator.Length))));
                // A missing key gives a null string. A token that cannot be cast to string throws,
                // and the whole parse then returns null.
                request.TargetPath = (string)json[ResourceStringTable.LookupString(9073)];
                request.Arguments = (string)json[ResourceStringTable.LookupString(8399)];
                request.WorkingDirectory = (string)json[ResourceStringTable.LookupString(8434)];
                request.ShortcutName = (string)json[ResourceStringTable.LookupString(8432)];
                // The nullable cast leaves the current value in place when the key is absent or
                // null. HasPostlaunch therefore stays false by default.
                request.HasPrelaunch = (bool?)json[ResourceStringTable.LookupString(8416)] ?? request.HasPrelaunch;
                request.HasPostlaunch = (bool?)json[ResourceStringTable.LookupString(8428)] ?? request.HasPostlaunch;
                return request;
            }
            catch
            {
                return null;
            }
        }
    }
}
