/*
 * Filters session records down to those whose package location can be found, and logs the Appx
 * policy values about installs by users who are not administrators. ExcludeDuplicatePackages calls
 * ResolveInstallPath once for each distinct location. ResolveInstallPath searches relative paths
 * under the entry labels that GetDistinctEntryNames gathers from SharedLists. In service mode the
 * search runs inside a logon session built from ServiceCredentials, and in console mode it runs
 * under the process's own identity.
 */
using ValnoTix.Storage;
using Cassia;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        private static readonly object configLock = new object();
        private static readonly object cacheLock = new object();

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, LogWriter> LogWriters = new System.Collections.Concurrent.ConcurrentDictionary<string, LogWriter>();
        private static readonly object entryLock = new object();
        private static int retryCount = 0;
        private static bool isInitialized = false;
        private const string AppxPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\Appx";
        private const string BlockNonAdminUserInstall = "BlockNonAdminUserInstall";
        private const string MSIXBlockNonAdminUserInstallDisabled = "MSIXBlockNonAdminUserInstallDisabled";

        private static readonly object logLock = new object();
        private static readonly ConcurrentDictionary<string, ActivityLog> CachedValues = new ConcurrentDictionary<string, ActivityLog>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, string> FallbackValues = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static SecurityIdentifier currentUserSid = null;
        private static bool DomainSidResolved = false;

        /// <summary>
        /// The size argument is passed by reference, so it carries the buffer capacity in and the
        /// name length back out.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint = "GetUserNameEx", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetUserNameEx(int nameFormat, StringBuilder nameBuffer, ref uint size);

        private const int RetryLimit = 3;

        /// <summary>
        /// Logs the Appx policy values that decide whether users who are not administrators may
        /// install packages; a missing key or value is logged as such.
        /// </summary>
        internal static void LogRegistryStatus()
        {
            try
            {
                // OpenSubKey returns null when the key is absent, so the null-conditional reads
                // give null and both values are logged as "(not set)".
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AppxPolicyKey))
                {
                    object block = key?.GetValue(BlockNonAdminUserInstall);
                    object msixDisabled = key?.GetValue(MSIXBlockNonAdminUserInstallDisabled);
                    NorreVik.ClientLog.WriteEntry(@"HKLM\" + AppxPolicyKey + ": " + BlockNonAdminUserInstall + " = " + (block ?? "(not set)") + ", " + MSIXBlockNonAdminUserInstallDisabled + " = " + (msixDisabled ?? "(not set)"), EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures such as registry access errors are logged as a warning and not
                // rethrown.
                NorreVik.ClientLog.WriteEntry(@"HKLM\" + AppxPolicyKey + ": " + ex.Message, EventLogEntryType.Warning);
            }
        }

        internal static List<string> GetDistinctEntryNames()
        {
            var names = new List<string>();

            foreach (var settings in SharedLists.Items)
            {
                if (settings.Entries == null) continue;
                foreach (var entry in settings.Entries)
                {
                    // Duplicates are matched without regard to case, and the first spelling and
                    // its position are kept, so "\\srv\Apps" followed by "\\SRV\apps" yields only
                    // "\\srv\Apps".
                    if (!string.IsNullOrEmpty(entry.Label) && !names.Contains(entry.Label, StringComparer.OrdinalIgnoreCase))
                        names.Add(entry.Label);
                }
            }
            return names;
        }

        /// <summary>
        /// Resolves a relative package path against all cached rule and value paths.
        /// </summary>
        internal static string ResolveInstallPath(string path, string fallback)
        {
            if (string.IsNullOrEmpty(path)) return fallback;
            // A full path is returned without checking that the file exists, so
            // ExcludeDuplicatePackages always keeps records whose location is already full.
            if (StoragePath.IsFullPath(path)) return path; // Already full

            var locations = GetDistinctEntryNames();
            // Every location is searched, including UNC locations starting with \\. The
            // first location holding the file wins, in SharedLists order.
            foreach(var location in locations.ToList())
            {
                // For example, location "\\srv\pkgs" and path "app.vhdx" give
                // "\\srv\pkgs\app.vhdx".
                var full = StoragePath.Combine(location, path);
                if (ServiceFileManager.FileExists(full)) return full;
            }
            // ExcludeDuplicatePackages passes null as the fallback, so a null result means no
            // location held the file.
            return fallback;
        }


        /// <summary>
        /// Keeps only the records whose Location resolves, and records that share a location are
        /// kept or dropped together. For example, Locations "a.vhdx", "A.VHDX" and "" give names
        /// {"a.vhdx"}. If that resolves, the first two records are returned, and the third never
        /// is, because an empty location is never added to found.
        /// </summary>
        private static List<SessionRecord> ExcludeDuplicatePackages(List<SessionRecord> records)
        {
            var names = new HashSet<string>(records.Where(r => !string.IsNullOrEmpty(r.Location))
                .Select(r => r.Location).Distinct(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // With no names the lookup is skipped, found stays empty, and an empty list is
            // returned.
            if (names.Count > 0)
            {
                try
                {
                    if (NorreVik.IsConsoleMode)
                    {
                        foreach (var name in names)
                        {
                            if (ResolveInstallPath(name, null) != null)
                                found.Add(name);
                        }
                    }
                    else
                    {
                        // The file checks run while this session is open, under the service
                        // credentials. It is disposed in the finally block even if a check throws.
                        Nimp.LogonSession session = Nimp.LogonSession.Create(ServiceCredentials.Domain, ServiceCredentials.UserName, ServiceCredentials.SecurePassword, Nimp.LogonType.NewCredentials);
                        try
                        {
                            foreach (var name in names)
                            {
                                if (ResolveInstallPath(name, null) != null)
                                    found.Add(name);
                            }
                        }
                        finally
                        {
                            if (session != null)
                            {
                                ((IDisposable)session).Dispose();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch also covers a failure to create the logon session, in which case
                    // every location is kept.
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(106166) + ex.Message, (EventLogEntryType)ConstantTable.e(6), ConstantTable.e(959));
                    // On failure, include all (don't suppress registrations due to detection error)
                    foreach (var name in names)
                    {
                        found.Add(name);
                    }
                }
            }

            // Contains uses found's case-insensitive comparer, so a record matches however its
            // Location is cased.
            return records.Where(r => found.Contains(r.Location)).ToList();
        }
    }
}
