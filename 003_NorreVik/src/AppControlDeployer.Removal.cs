/*
 * Removes application packages and their leftovers from the host. RemoveAppForUser finds the
 * installed entry whose volume id matches and, depending on that entry's key, either runs two
 * PowerShell scripts in turn or detaches a disk. LogOffUserSessions reads the Remote Desktop
 * session count, pauses, and then checks the count again. It gathers the packages that the
 * remaining sessions still have installed and hands the other candidates to ExecuteWithLogon.
 * RemovePackage picks between that logon-based path and a RemovePackageIfPresent plus
 * DeleteAppDirectory path by the item's target location, and GetInstalledPackagePath asks
 * PowerShell for a path string. Most failures are written to ClientLog rather than rethrown, and
 * the shared CleanupRunning flag keeps LogOffUserSessions runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Cassia;
using Microsoft.Win32;

namespace NorreVik
{
    internal static partial class AppControlDeployer
    {
        /// <summary>
        /// Looks up the installed entry for one volume id and removes it; userName appears only in
        /// log text. Each outcome (null id, empty list, no match, script errors, detach failure)
        /// ends in a log entry. Exceptions raised during lookup and removal are caught and logged
        /// as warnings instead of reaching the caller.
        /// </summary>
        internal static void RemoveAppForUser(string volumeId, string userName)
        {
            // The matcher carries the id so that its MatchesVolumeId method can serve as the
            // FirstOrDefault predicate below. A null id is not rejected here; it is reported in
            // the outer else branch.
            VolumeIdMatcher matcher = new VolumeIdMatcher();
            matcher.ExpectedVolumeId = volumeId;
            try
            {
                List<KeyValueEntry> entries = GetInstalledPackages();
                if (matcher.ExpectedVolumeId != null)
                {
                    if (entries.Count > 0)
                    {
                        // Only the first matching entry is handled; any later entries with the
                        // same volume id are left in place.
                        KeyValueEntry entry = entries.FirstOrDefault(matcher.MatchesVolumeId);
                        if (entry != null)
                        {
                            // As the condition stands, this extra warning is written only when
                            // SuppressLogs is true.
                            if (NorreVik.SuppressLogs)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(202199) + entry.Value + ResourceStringTable.GetString(202098) + entry.Key, EventLogEntryType.Warning, ConstantTable.Get(566));
                            }
                            // The key is lower-cased before the comparison, so its stored casing
                            // does not matter. The two key checks are separate ifs, and an entry
                            // whose key matches neither is found but not removed.
                            if (entry.Key.ToLower() == ResourceStringTable.GetString(202090))
                            {
                                using (PowerShell powerShell = PowerShell.Create())
                                {
                                    powerShell.AddScript(ResourceStringTable.GetString(202087) + matcher.ExpectedVolumeId + ResourceStringTable.GetString(202062));
                                    powerShell.Invoke();
                                    // HadErrors without an exception means the script ran but
                                    // wrote to the error stream. Each record is logged on its own,
                                    // and the second script is skipped.
                                    if (powerShell.HadErrors)
                                    {
                                        using (IEnumerator<ErrorRecord> errors = powerShell.Streams.Error.GetEnumerator())
                                        {
                                            while (errors.MoveNext())
                                            {
                                                ErrorRecord error = errors.Current;
                                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(202021) + entry.Value + ResourceStringTable.GetString(202098) + entry.Key + ResourceStringTable.GetString(201998) + error.ToString(), EventLogEntryType.Warning, ConstantTable.Get(567));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // AddScript appends to the current pipeline, so without
                                        // this clear the next Invoke would run the first script
                                        // again with the second chained after it. The error stream
                                        // is emptied as well, so leftover records from the first
                                        // run are gone.
                                        powerShell.Commands.Clear();
                                        powerShell.Streams.Error.Clear();
                                        powerShell.AddScript(ResourceStringTable.GetString(202087) + matcher.ExpectedVolumeId + ResourceStringTable.GetString(201940));
                                        // The second script's output count picks the message: no
                                        // output is logged as information, and any output as a
                                        // warning.
                                        if (powerShell.Invoke().Count <= 0)
                                        {
                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(202956) + userName + ResourceStringTable.GetString(202905) + entry.Value + ResourceStringTable.GetString(202974), EventLogEntryType.Information, ConstantTable.Get(569));
                                        }
                                        else
                                        {
                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(201739) + userName + ResourceStringTable.GetString(202300) + entry.Value + ResourceStringTable.GetString(202974), EventLogEntryType.Warning, ConstantTable.Get(568));
                                        }
                                    }
                                }
                            }

                            if (entry.Key.ToLower() == ResourceStringTable.GetString(202876))
                            {
                                // DetachDisk reports success through the string it returns. Any
                                // value other than the expected resource string counts as failure,
                                // and the returned text is appended to the warning.
                                string result = DiskMountHelper.DetachDisk(entry.Value);
                                if (result != ResourceStringTable.GetString(202874))
                                {
                                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(202021) + entry.Value + ResourceStringTable.GetString(202098) + entry.Key + ResourceStringTable.GetString(202868) + result, EventLogEntryType.Warning, ConstantTable.Get(570));
                                }
                                else
                                {
                                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(202956) + userName + ResourceStringTable.GetString(202905) + entry.Value + ResourceStringTable.GetString(202859), EventLogEntryType.Information, ConstantTable.Get(569));
                                }
                            }
                        }
                        else
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(202832) + userName + ResourceStringTable.GetString(202766), EventLogEntryType.Warning, ConstantTable.Get(571));
                        }
                    }
                    else
                    {
                        // Reached when GetInstalledPackages returns an empty list, so no search
                        // for the volume id takes place.
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(203735) + userName + ResourceStringTable.GetString(203648), EventLogEntryType.Warning, ConstantTable.Get(572));
                    }
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(203619) + userName + ResourceStringTable.GetString(203528), EventLogEntryType.Warning, ConstantTable.Get(573));
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(203488) + userName + ResourceStringTable.GetString(203452) + ex.Message, EventLogEntryType.Warning, ConstantTable.Get(574));
            }
        }

        /// <summary>
        /// Removes packages that no remaining Remote Desktop session still has installed, once the
        /// session count has dropped. It records the current count, expects exactly one fewer after
        /// a pause, and does nothing unless the live count then equals that expectation. A call
        /// made while CleanupRunning is set only logs and returns.
        /// </summary>
        internal static void LogOffUserSessions()
        {
            if (!CleanupRunning)
            {
                CleanupRunning = true;
                // The value -1 marks that no baseline could be read, and it stays -1 only if the
                // Cassia calls throw. Example: 3 sessions now gives 2 expected, and 0 sessions
                // gives 0 expected.
                int expectedSessionCount = -1;
                try
                {
                    ITerminalServicesManager manager = new TerminalServicesManager();
                    using (ITerminalServer server = manager.GetLocalServer())
                    {
                        server.Open();
                        int sessionCount = server.GetSessions().Count;
                        if (sessionCount > 0)
                        {
                            expectedSessionCount = sessionCount - 1;
                        }
                        else if (sessionCount == 0)
                        {
                            expectedSessionCount = 0;
                        }

                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(203420) + expectedSessionCount, EventLogEntryType.Information, ConstantTable.Get(575));
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204264) + ex.Message, EventLogEntryType.Warning, ConstantTable.Get(576));
                }

                // Without a baseline count there is nothing to compare against, so the whole
                // cleanup is skipped and a warning is logged.
                if (expectedSessionCount != -1)
                {
                    // The recheck of the session count happens only after this pause.
                    Thread.Sleep(ConstantTable.Get(58));
                    List<Item> list = ScanDirectories(ResourceStringTable.GetString(204144), false);
                    try
                    {
                        PackageListMatcher inUse = new PackageListMatcher();
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204124), EventLogEntryType.Information, ConstantTable.Get(575));
                        // Only scanned items that pass IsTargetUnderLocation become removal
                        // candidates; the rest of the scan result is ignored.
                        List<Item> pending = list.Where(DelegateCache.Instance.IsTargetUnderLocation).ToList();
                        bool aborted = false;
                        // inUse starts empty so that ContainsPackage sees only packages collected
                        // from the sessions enumerated below.
                        inUse.Items = new List<Item>();
                        if (pending.Count > 0)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204092), EventLogEntryType.Information, ConstantTable.Get(577));
                            try
                            {
                                ITerminalServicesManager sessionManager = new TerminalServicesManager();
                                using (ITerminalServer server = sessionManager.GetLocalServer())
                                {
                                    server.Open();
                                    // If the live count differs from the expectation, nothing is
                                    // removed in this run. That happens, for example, when two
                                    // sessions closed or a new one opened.
                                    if (server.GetSessions().Count != expectedSessionCount)
                                    {
                                        aborted = true;
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(203950), EventLogEntryType.Information, ConstantTable.Get(579));
                                    }
                                    else
                                    {
                                        using (IEnumerator<ITerminalServicesSession> sessions = server.GetSessions().GetEnumerator())
                                        {
                                            while (sessions.MoveNext())
                                            {
                                                ITerminalServicesSession session = sessions.Current;
                                                // Sessions without a user account add no packages to
                                                // inUse.
                                                if (session.UserAccount != null)
                                                {
                                                    string userName = session.UserAccount.ToString();
                                                    try
                                                    {
                                                        SessionRequest request = AppAttachManager.GetGroupsWithFallback(session.SessionId, userName);
                                                        // Each user's installed packages are added to inUse.
                                                        // If a user's lookup throws, the error is logged and
                                                        // the loop moves on, and that user's packages are
                                                        // not added to inUse.
                                                        List<Item> userPackages = AppAttachManager.GetInstalledPackages(session.SessionId, userName, request.Host, false, true, false, false);
                                                        if (userPackages.Count <= 0)
                                                        {
                                                            continue;
                                                        }

                                                        using (List<Item>.Enumerator packages = userPackages.GetEnumerator())
                                                        {
                                                            while (packages.MoveNext())
                                                            {
                                                                Item package = packages.Current;
                                                                inUse.Items.Add(package);
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex2)
                                                    {
                                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204021) + userName + ResourceStringTable.GetString(203971) + ex2.Message, EventLogEntryType.Error, ConstantTable.Get(578));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex3)
                            {
                                // Any failure while opening or enumerating sessions sets aborted,
                                // so no removal runs from a partly built in-use list.
                                aborted = true;
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(203801) + ex3.Message, EventLogEntryType.Error, ConstantTable.Get(580));
                            }

                            if (!aborted)
                            {
                                // Drops every candidate that any enumerated session still has
                                // installed. Example: with candidates A, B and C, where B is in
                                // use, A and C remain.
                                pending.RemoveAll(inUse.ContainsPackage);
                                if (pending.Count > 0)
                                {
                                    // The remaining package names are logged together as one
                                    // multi-line entry before any removal starts.
                                    StringBuilder message = new StringBuilder();
                                    message.Append(ResourceStringTable.GetString(204668)).AppendLine();
                                    using (List<Item>.Enumerator items = pending.GetEnumerator())
                                    {
                                        while (items.MoveNext())
                                        {
                                            Item item = items.Current;
                                            message.Append(item.MsixItemFullPackageName).AppendLine();
                                        }
                                    }

                                    NorreVik.ClientLog.WriteEntryWithId(message.ToString(), EventLogEntryType.Information, ConstantTable.Get(581));
                                    using (List<Item>.Enumerator items = pending.GetEnumerator())
                                    {
                                        while (items.MoveNext())
                                        {
                                            Item item = items.Current;
                                            // Items whose full name GetPackageFullName cannot
                                            // resolve are skipped without a log entry.
                                            string fullName = GetPackageFullName(item.MsixItemFullPackageName);
                                            if (fullName != null)
                                            {
                                                ExecuteWithLogon(fullName, item.MsixItemFullPackageName);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204587), EventLogEntryType.Information, ConstantTable.Get(582));
                                }
                            }
                        }
                        else
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204490), EventLogEntryType.Information, ConstantTable.Get(583));
                        }
                    }
                    catch (Exception ex4)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204395) + ex4.Message, EventLogEntryType.Warning, ConstantTable.Get(584));
                    }
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(204321), EventLogEntryType.Warning, ConstantTable.Get(585));
                }

                // The flag is cleared on the completed path and on both skipped paths, so the next
                // call can run.
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(197045), EventLogEntryType.Information, ConstantTable.Get(586));
                CleanupRunning = false;
            }
            else
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(196986), EventLogEntryType.Information, ConstantTable.Get(587));
            }
        }

        /// <summary>
        /// Deletes the package's folder under DataDirectory recursively and repeats while the
        /// folder still exists. The loop makes at most ConstantTable.Get(3) delete attempts and
        /// pauses ConstantTable.Get(10) milliseconds after each, then logs and gives up. A folder
        /// that is already missing means nothing happens.
        /// </summary>
        internal static void DeleteAppDirectory(string packageName)
        {
            string path = ServiceFileManager.DataDirectory + ResourceStringTable.GetString(197216) + packageName;
            try
            {
                if (Directory.Exists(path))
                {
                    // Thread.Sleep takes milliseconds, so this is a 4 ms pause before the first
                    // delete.
                    Thread.Sleep(4);
                    uint attempts = (uint)ConstantTable.Get(3);
                    while (Directory.Exists(path))
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(197215) + packageName, EventLogEntryType.Information, ConstantTable.Get(588));
                        // If Directory.Delete throws, for instance on a locked file, control
                        // leaves the loop through the catch below. A delete that throws is
                        // therefore not retried.
                        Directory.Delete(path, true);
                        Thread.Sleep(ConstantTable.Get(10));
                        attempts--;
                        // The counter is unsigned and checked right after each decrement, so the
                        // loop stops once the attempt budget reaches zero.
                        if (attempts == 0L)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(197172) + packageName + ResourceStringTable.GetString(197143), EventLogEntryType.Information, ConstantTable.Get(589));
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(197122) + path + ResourceStringTable.GetString(198119) + ex.Message, EventLogEntryType.Warning, ConstantTable.Get(590));
            }
        }

        /// <summary>
        /// Removes one package by one of two paths, chosen by whether its target location starts
        /// with the resource prefix (compared case-insensitively). Prefixed items go through
        /// RemovePackageIfPresent and then ExecuteWithLogon with the resolved full name. All other
        /// items go through RemovePackageIfPresent and then folder deletion.
        /// </summary>
        internal static void RemovePackage(Item item)
        {
            if (item.MsixItemTargetLocation.StartsWith(ResourceStringTable.GetString(197675), StringComparison.OrdinalIgnoreCase))
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(197666) + item.MsixItemFullPackageName + ResourceStringTable.GetString(197649), EventLogEntryType.Information, ConstantTable.Get(591));
                // On this path a false result ends the method, so ExecuteWithLogon runs only after
                // RemovePackageIfPresent returns true.
                if (!RemovePackageIfPresent(item.MsixItemFullPackageName, false, false))
                {
                    return;
                }

                string text = GetPackageFullName(item.MsixItemFullPackageName);
                if (text != null)
                {
                    ExecuteWithLogon(text, item.MsixItemFullPackageName);
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(198576) + item.MsixItemFullPackageName + ResourceStringTable.GetString(198524), EventLogEntryType.Warning, ConstantTable.Get(592));
                }

                return;
            }

            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(197666) + item.MsixItemFullPackageName + ResourceStringTable.GetString(198486), EventLogEntryType.Information, ConstantTable.Get(591));
            // Here the result is ignored, and folder cleanup runs either way.
            RemovePackageIfPresent(item.MsixItemFullPackageName, false, false);
            // DeleteAppDirectory builds and checks its own path, so this check only decides
            // whether it gets called.
            if (Directory.Exists(ServiceFileManager.DataDirectory + ResourceStringTable.GetString(198461) + item.MsixItemFullPackageName))
            {
                DeleteAppDirectory(item.MsixItemFullPackageName);
            }
        }

        /// <summary>
        /// Runs a PowerShell script built from the adapter name and packageName and returns the
        /// string form of its last output object. It returns null when the script produces no
        /// output or throws, and the exception is logged, not rethrown. Example: outputs X then Y
        /// yield Y.
        /// </summary>
        internal static string GetInstalledPackagePath(string packageName)
        {
            string result = null;
            try
            {
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.AddScript(ResourceStringTable.GetString(199451) + ServiceBootstrap.AdapterName + ResourceStringTable.GetString(200187) + packageName + ResourceStringTable.GetString(200172));
                    Collection<PSObject> collection = powerShell.Invoke();
                    if (collection.Count > 0)
                    {
                        using (IEnumerator<PSObject> enumerator = collection.GetEnumerator())
                        {
                            // Each pass overwrites result, so only the last object's string is
                            // kept.
                            while (enumerator.MoveNext())
                            {
                                result = enumerator.Current.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(199783) + packageName + ResourceStringTable.GetString(199734) + ex.Message, EventLogEntryType.Warning, ConstantTable.Get(593));
            }

            return result;
        }
    }
}
