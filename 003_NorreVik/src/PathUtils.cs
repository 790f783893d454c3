/*
 * Rewrites a named environment variable stored in the registry, either for the current user or for
 * the whole machine, and can merge new semicolon-separated entries into the stored value.
 * ModifyVariable is the entry point. It reads the stored value without expanding it, builds the
 * new value, and writes it back only if the text changed. Duplicate entries are removed by
 * comparing their expanded, normalized forms, while the unexpanded text is what gets stored. For
 * user scope, the process copy of most variables is also updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorreVik
{
    internal static class PathUtils
    {
        internal const string EnvironmentSubKeyName = "Environment";
        internal const string MachineEnvironmentKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// Group 1 captures the variable name between a pair of percent signs, so "%A%\b" yields
        /// "A".
        /// </summary>
        private static readonly Regex PercentVariableRegex = new Regex(@"%([^%]+)%", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Serializes machine-scope changes only; user-scope calls run without a lock.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Maps null, blank or any text other than "system" (case-insensitive, trimmed) to User
        /// scope.
        /// </summary>
        internal static EnvironmentVariableScope ParseScope(string environment)
        {
            return string.Equals((environment ?? "").Trim(), "system", StringComparison.OrdinalIgnoreCase)
                ? EnvironmentVariableScope.Machine
                : EnvironmentVariableScope.User;
        }

        internal static VariableChangeResult ModifyVariable(EnvironmentVariableScope scope, string name, string value, bool merge)
        {
            if (scope == EnvironmentVariableScope.Machine)
            {
                lock (Gate) return ApplyPathMountCore(scope, name, value, merge);
            }
            return ApplyPathMountCore(scope, name, value, merge);
        }

        /// <summary>
        /// Returns a result with count 0, text null and enabled false when the name is blank. The
        /// count field holds the number of entries dropped as duplicates, and enabled is set only
        /// when the registry was written.
        /// </summary>
        private static VariableChangeResult ApplyPathMountCore(EnvironmentVariableScope scope, string name, string value, bool merge)
        {
            var result = new VariableChangeResult();
            if (string.IsNullOrWhiteSpace(name)) return result;

            bool isSystem = scope == EnvironmentVariableScope.Machine;
            bool isClientSdkPath = string.Equals(name, ClientSdkManager.ClientSdkPathMountKey, StringComparison.OrdinalIgnoreCase);
            var root = isSystem ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            string subKey = isSystem ? MachineEnvironmentKeyPath : EnvironmentSubKeyName;
            // Machine entries are expanded against machine registry values, and user entries
            // against the process environment.
            Func<string, string> expand = isSystem ? new Func<string, string>(ExpandSystemPathEntry) : Environment.ExpandEnvironmentVariables;

            string currentRaw;
            Microsoft.Win32.RegistryValueKind originalKind;
            ReadPathRaw(root, subKey, name, out currentRaw, out originalKind);

            List<string> entries = SplitPathEntries(value);
            bool hasSelfReference = entries.Any(entry => IsMountEntry(entry, name));

            string raw;
            // Without merge or a "%name%" entry, the value replaces the old one outright; user
            // values are expanded before they are stored.
            if (!(merge | hasSelfReference))
            {
                raw = isSystem ? (value ?? "").Trim() : Environment.ExpandEnvironmentVariables(value ?? "");
            }
            else
            {
                if (!hasSelfReference)
                {
                    // Putting the self-reference first keeps the existing entries ahead of the new
                    // ones. Example: the stored value is "C:\A;%X%\bin" and the new value is
                    // "C:\B;C:\a\". The entries become "%PATH%;C:\B;C:\a\", which expand to C:\A,
                    // %X%\bin and C:\B; "C:\a\" normalizes to match C:\A, so count becomes 1.
                    entries.Insert(0, "%" + name + "%");
                }

                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // For the client SDK variable in user scope, entries already present in the
                // machine value are pre-marked as seen, so the user copy skips them.
                if (isClientSdkPath && !isSystem)
                {
                    string machineRaw;
                    Microsoft.Win32.RegistryValueKind machineKind;
                    ReadPathRaw(Microsoft.Win32.Registry.LocalMachine, MachineEnvironmentKeyPath, name, out machineRaw, out machineKind);
                    foreach (var u in SplitPathEntries(machineRaw)) seen.Add(Normalize(u, expand));
                }

                var seenAtIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var deduped = new List<string>();

                foreach (var entry in entries)
                {
                    bool isMount = IsMountEntry(entry, name);
                    // A "%name%" entry is replaced by the entries of the currently stored value
                    // rather than kept literally.
                    var actual = isMount ? SplitPathEntries(currentRaw) : new List<string> { entry };
                    foreach (var item in actual)
                    {
                        var canonical = Normalize(item, expand);
                        if (canonical == "") continue;
                        if (seen.Contains(canonical)) { result.count++; continue; }
                        int existingIndex;
                        if (seenAtIndex.TryGetValue(canonical, out existingIndex))
                        {
                            // When a new entry duplicates an earlier one, the form that contains a
                            // variable reference replaces a literal one, unless it came from the
                            // stored value.
                            if (!isMount && item.IndexOf('%') >= 0 && deduped[existingIndex].IndexOf('%') < 0)
                                deduped[existingIndex] = item;
                            result.count++;
                            continue;
                        }
                        seenAtIndex[canonical] = deduped.Count;
                        deduped.Add(item);
                    }
                }

                raw = string.Join(";", deduped);
            }

            result.text = raw;

            if (!isSystem && !isClientSdkPath)
            {
                // An empty result removes the variable from the process rather than setting it to
                // an empty string.
                Environment.SetEnvironmentVariable(name, string.IsNullOrEmpty(raw) ? null : Environment.ExpandEnvironmentVariables(raw), EnvironmentVariableTarget.Process);
            }

            // An unchanged value skips the registry write and leaves enabled false.
            if (string.Equals(raw, currentRaw ?? "", StringComparison.Ordinal))
                return result;

            using (var key = root.CreateSubKey(subKey))
            {
                if (string.IsNullOrEmpty(raw))
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    // Keeps ExpandString if the old value used it, and also uses it whenever the
                    // new text contains a percent sign, so references still expand when read.
                    var saveKind = (originalKind == Microsoft.Win32.RegistryValueKind.ExpandString || raw.IndexOf('%') >= 0)
                        ? Microsoft.Win32.RegistryValueKind.ExpandString
                        : Microsoft.Win32.RegistryValueKind.String;
                    key.SetValue(name, raw, saveKind);
                }
            }
            result.enabled = true;
            return result;
        }

        /// <summary>
        /// Returns raw, unexpanded values keyed case-insensitively, and skips the unnamed default
        /// value. Any exception yields whatever was collected so far, which is an empty table if
        /// the key could not be opened.
        /// </summary>
        internal static Dictionary<string, string> ReadRegistryValues(Microsoft.Win32.RegistryKey root, string subKey)
        {
            var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var key = root.OpenSubKey(subKey, false))
                {
                    if (key == null) return table;
                    foreach (var name in key.GetValueNames())
                    {
                        if (string.IsNullOrEmpty(name)) continue;
                        table[name] = Convert.ToString(key.GetValue(name, "", Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
                    }
                }
            }
            catch
            {
            }
            return table;
        }

        /// <summary>
        /// Trims each piece and drops empty ones, so ";;a; ;b" gives two entries; null gives none.
        /// </summary>
        private static List<string> SplitPathEntries(string raw)
        {
            return (raw ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();
        }

        private static bool IsMountEntry(string entry, string name)
        {
            return string.Equals(entry.Trim(), "%" + name + "%", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips surrounding quotes and trailing slashes after expansion, so "\"C:\x\\\"" and
        /// "C:\x" compare equal.
        /// </summary>
        private static string Normalize(string raw, Func<string, string> expand)
        {
            return expand(raw.Trim().Trim('"')).Trim().TrimEnd('\\', '/');
        }

        /// <summary>
        /// Reads the machine table on every call. A reference whose machine value is just itself is
        /// left as is, and any reference still unresolved falls back to the process environment.
        /// </summary>
        private static string ExpandSystemPathEntry(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return entry ?? "";
            if (entry.IndexOf('%') < 0) return entry;

            var sysTable = ReadRegistryValues(Microsoft.Win32.Registry.LocalMachine, MachineEnvironmentKeyPath);
            return Environment.ExpandEnvironmentVariables(
                PercentVariableRegex.Replace(entry, match =>
                {
                    string value;
                    if (sysTable.TryGetValue(match.Groups[1].Value, out value) && !IsMountEntry(value, match.Groups[1].Value))
                        return Environment.ExpandEnvironmentVariables(value);
                    return match.Value;
                })
            );
        }

        /// <summary>
        /// A missing key or value yields an empty string and Unknown, which callers treat as having
        /// no previous value.
        /// </summary>
        private static void ReadPathRaw(Microsoft.Win32.RegistryKey root, string subKey, string name, out string raw, out Microsoft.Win32.RegistryValueKind kind)
        {
            raw = "";
            kind = Microsoft.Win32.RegistryValueKind.Unknown;
            using (var key = root.OpenSubKey(subKey, false))
            {
                if (key == null || !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                    return;
                raw = Convert.ToString(key.GetValue(name, "", Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
                kind = key.GetValueKind(name);
            }
        }
    }
}
