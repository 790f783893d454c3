/*
 * Merges and writes environment variables under the current user's or the local machine's registry
 * Environment key. SetVariable serialises machine-scope writes and calls SetVariableCore, which
 * reads the raw stored value and either replaces it or merges it with new ';'-separated entries.
 * Entries whose normalised form repeats, or, for user PATH, already appears in machine PATH, are
 * dropped. The registry is written only when the joined text differs from what is stored.
 * Normalisation expands references with the process environment for user scope and with HKLM
 * values for machine scope, while values are always read unexpanded so '%' references survive a
 * rewrite.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorreVik
{
    /// <summary>
    ///     Environment variable writer for user and machine scope.
    ///     List entries are split on ';', normalised and deduplicated; the registry is written
    ///     only when the result differs from the stored value.
    /// </summary>
    internal static class EnvironmentVariableStore
    {
        internal const string EnvironmentSubKeyName = "Environment";
        internal const string EnvironmentRegistryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        /// <summary>
        /// Matches a %NAME% reference with at least one character between the percent signs; group
        /// 1 holds the name.
        /// </summary>
        private static readonly Regex VariableReferencePattern = new Regex(@"%([^%]+)%", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// A single lock makes each machine-scope read, compare and write finish before the next
        /// starts within this process; user-scope calls are not locked.
        /// </summary>
        private static readonly object MachineLock = new object();

        internal static EnvironmentScope ParseScope(string value)
        {
            // Only "MACHINE", in any case and after trimming, selects Machine; null, empty or any
            // other text selects User.
            return string.Equals((value ?? "").Trim(), "MACHINE", StringComparison.OrdinalIgnoreCase)
                ? EnvironmentScope.Machine
                : EnvironmentScope.User;
        }

        internal static ServiceState SetVariable(EnvironmentScope scope, string name, string value, bool append)
        {
            if (scope == EnvironmentScope.Machine)
                lock (MachineLock)
                    return SetVariableCore(scope, name, value, append);

            return SetVariableCore(scope, name, value, append);
        }

        private static ServiceState SetVariableCore(EnvironmentScope scope, string name, string value, bool append)
        {
            ServiceState result = new ServiceState();
            // A blank name returns a state with IsWritten false and nothing written.
            if (string.IsNullOrWhiteSpace(name))
                return result;

            var machine = scope == EnvironmentScope.Machine;
            var isPath = string.Equals(name, "PATH", StringComparison.OrdinalIgnoreCase);
            var root = machine ? Registry.LocalMachine : Registry.CurrentUser;
            var keyPath = machine ? "System\\CurrentControlSet\\Control\\Session Manager\\Environment" : "Environment";
            // This expander is used only by Normalize to compare entries; kept entries retain
            // their original, unexpanded text.
            var expand = machine ? (Func<string, string>)ExpandMachineReferences : Environment.ExpandEnvironmentVariables;
            ReadRawValue(root, keyPath, name, out var existing, out var existingKind);
            var entries = SplitEntries(value);
            // A value that lists %name% as one of its own entries is merged even when append is
            // false, and that entry marks where the existing entries go, e.g. "C:\X;%PATH%" puts
            // C:\X before the current PATH.
            var selfReferenced = entries.Any(x => IsSelfReference(x, name));
            string joined;
            if (!(append || selfReferenced))
            {
                // Plain replacement: machine scope stores the trimmed literal, while user scope
                // stores the value with references expanded from the process environment.
                joined = machine ? (value ?? "").Trim() : Environment.ExpandEnvironmentVariables(value ?? "");
            }
            else
            {
                // Appending without an explicit self reference puts the existing value first. For
                // example, existing "C:\A;C:\B" with "C:\B;C:\C" gives "C:\A;C:\B;C:\C" and
                // CollapsedCount 1.
                if (!selfReferenced)
                    entries.Insert(0, "%" + name + "%");
                var inherited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // For user PATH, every entry already in machine PATH is dropped, including entries
                // carried over from the existing user value.
                if (isPath && !machine)
                {
                    ReadRawValue(Registry.LocalMachine,
                        "System\\CurrentControlSet\\Control\\Session Manager\\Environment",
                        name, out var machineValue, out _);
                    foreach (var machineEntry in SplitEntries(machineValue))
                        inherited.Add(Normalize(machineEntry, expand));
                }

                var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var kept = new List<string>();
                foreach (var entry in entries)
                {
                    var isSelf = IsSelfReference(entry, name);
                    // The self reference is replaced in place by the split entries of the existing
                    // raw value.
                    foreach (var candidate in isSelf ? SplitEntries(existing) : new List<string> { entry })
                    {
                        var normalized = Normalize(candidate, expand);
                        if (normalized.Length == 0)
                            continue;

                        // Every skipped entry, whether inherited or duplicate, increments
                        // CollapsedCount, which callers report as collapsed duplicates.
                        if (inherited.Contains(normalized))
                        {
                            result.CollapsedCount++;
                            continue;
                        }

                        if (positions.TryGetValue(normalized, out var position))
                        {
                            // When a new entry containing '%' duplicates a kept literal entry, the
                            // reference form replaces it; entries from the existing value never
                            // replace one.
                            if (!isSelf && candidate.IndexOf('%') >= 0 && kept[position].IndexOf('%') < 0)
                                kept[position] = candidate;
                            result.CollapsedCount++;
                            continue;
                        }

                        positions[normalized] = kept.Count;
                        kept.Add(candidate);
                    }
                }

                joined = string.Join(";", kept);
            }

            result.Value = joined;
            // Only user-scope variables other than PATH are mirrored into this process, expanded,
            // and an empty result removes the process variable.
            if (!machine && !isPath)
                Environment.SetEnvironmentVariable(name,
                    string.IsNullOrEmpty(joined) ? null : Environment.ExpandEnvironmentVariables(joined),
                    EnvironmentVariableTarget.Process);

            // An unchanged value returns with IsWritten false, which callers treat as "no change".
            if (string.Equals(joined, existing ?? "", StringComparison.Ordinal))
                return result;

            // CreateSubKey opens the key or creates it; an empty result deletes the value, and
            // false suppresses an error when it is absent.
            using (var key = root.CreateSubKey(keyPath))
            {
                if (string.IsNullOrEmpty(joined))
                    key.DeleteValue(name, false);
                else
                {
                    // ExpandString is kept if the stored value already had it, or chosen whenever
                    // the text contains '%', so references expand at read time.
                    var kind = existingKind == RegistryValueKind.ExpandString || joined.IndexOf('%') >= 0
                        ? RegistryValueKind.ExpandString
                        : RegistryValueKind.String;
                    key.SetValue(name, joined, kind);
                }
            }

            result.IsWritten = true;
            return result;
        }

        /// <summary>
        /// Returns every named value under the key as raw, unexpanded text, keyed
        /// case-insensitively; a missing key gives an empty dictionary, and any exception ends
        /// reading with what has been collected so far.
        /// </summary>
        internal static Dictionary<string, string> ReadValues(RegistryKey root, string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var key = root.OpenSubKey(path))
                {
                    if (key == null)
                        return values;

                    foreach (var valueName in key.GetValueNames())
                        if (!string.IsNullOrEmpty(valueName))
                            values[valueName] = Convert.ToString(key.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
                }
            }
            catch
            {
            }

            return values;
        }

        private static List<string> SplitEntries(string value)
        {
            // Empty segments and whitespace-only entries are removed, so " ;A; ;B" yields ["A",
            // "B"], and null yields an empty list.
            return (value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
                .Where(x => x.Length > 0).ToList();
        }

        private static bool IsSelfReference(string entry, string name)
        {
            return string.Equals(entry.Trim(), "%" + name + "%", StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string entry, Func<string, string> expand)
        {
            // Strips surrounding quotes and trailing slashes after expansion, so "\"%WINDIR%\\\""
            // and "C:\Windows" compare equal when WINDIR expands to C:\Windows.
            return expand(entry.Trim().Trim('"')).Trim().TrimEnd('\\', '/');
        }

        /// <summary>
        /// Resolves %X% from HKLM values first, skipping any value that is just its own reference,
        /// then expands whatever remains from the process environment; text without '%' is returned
        /// as is.
        /// </summary>
        private static string ExpandMachineReferences(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('%') < 0)
                return value ?? "";
            var machineValues = ReadValues(Registry.LocalMachine, "System\\CurrentControlSet\\Control\\Session Manager\\Environment");
            return Environment.ExpandEnvironmentVariables(VariableReferencePattern.Replace(value, match =>
                machineValues.TryGetValue(match.Groups[1].Value, out var machineValue) && !IsSelfReference(machineValue, match.Groups[1].Value) ? Environment.ExpandEnvironmentVariables(machineValue) : match.Value));
        }

        /// <summary>
        /// A missing key or value yields "" with kind Unknown; the name is matched
        /// case-insensitively, and exceptions from opening the key are not caught.
        /// </summary>
        private static void ReadRawValue(RegistryKey root, string path, string name, out string value, out RegistryValueKind kind)
        {
            value = "";
            kind = RegistryValueKind.Unknown;
            using (var key = root.OpenSubKey(path))
            {
                if (key == null || !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                    return;

                value = Convert.ToString(key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
                kind = key.GetValueKind(name);
            }
        }
    }
}
