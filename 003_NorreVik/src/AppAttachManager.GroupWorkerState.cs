/*
 * Provides helper types for an app-attach manager. It includes a package-prefix match against a
 * shared list, a per-session activity log, and two probes that run the Get-StageSatus PowerShell
 * command to read component and provisioning status. FileCheckState uses that status and a
 * manifest's write time to flag an update. CopyState uses it, plus a file comparison, to decide
 * whether a file is copied into a temp staging folder. GroupWorker carries an ActivityLog and a
 * PackageState, tying a log and package flags to each worker instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        internal static bool HasMatchingPackage(SessionRecord record)
        {
            // A record with a null Summary never matches; otherwise the result is true as soon as
            // any item in SharedLists.Items satisfies the context's HasMatchingPrefix predicate.
            var context = new MatchingPackageContext { Record = record };
            if (context.Record.Summary != null)
            {
                return SharedLists.Items.Any(context.HasMatchingPrefix);
            }
            return false;
        }

        /// <summary>
        /// Keeps at most one entry per SessionRecord, since the record is the dictionary key, and
        /// stamps each entry with a sequence number. All public members swallow exceptions, so
        /// logging can never throw into the caller.
        /// </summary>
        private sealed class ActivityLog
        {
            private readonly string name;
            private readonly ConcurrentDictionary<SessionRecord, LogEntry> entries = new ConcurrentDictionary<SessionRecord, LogEntry>();
            /// <summary>
            /// Incremented with Interlocked so concurrent Record calls get distinct, increasing
            /// sequence numbers that define the oldest-first order.
            /// </summary>
            private long sequenceCounter;

            public ActivityLog(string logName)
            {
                name = logName;
            }

            public void Record(SessionRecord record, string message)
            {
                try
                {
                    // Assigning through the indexer replaces any existing entry for the record
                    // with a new, higher sequence, so re-recording a session moves it to the back
                    // of the oldest-first order.
                    entries[record] = new LogEntry { Sequence = Interlocked.Increment(ref sequenceCounter), Message = message };
                }
                catch { }
            }

            public void Update(SessionRecord record, string message)
            {
                try
                {
                    // Changes only the message text and keeps the original sequence; the log line
                    // is written even when the record is not tracked.
                    if (entries.TryGetValue(record, out var entry))
                    {
                        entry.Message = message;
                    }
                    WriteLog(name, DateTime.Now.ToString() + "_APPX Info : " + message);
                }
                catch { }
            }

            public void Remove(SessionRecord record)
            {
                try
                {
                    // The exit line reports the oldest entry still present after removal, not the
                    // removed one; when no entries remain, TakeOldestMessage returns null and
                    // nothing is written.
                    entries.TryRemove(record, out _);
                    string lastMessage = TakeOldestMessage();
                    if (lastMessage != null)
                    {
                        WriteLog(name, DateTime.Now.ToString() + "_LastExitLog : " + lastMessage);
                    }
                }
                catch { }
            }

            public string TakeOldestMessage()
            {
                try
                {
                    // Orders a snapshot of the values by sequence. For example, entries with
                    // sequences 4, 7 and 9 yield the message of 4 followed by "... +2 more".
                    var ordered = entries.Values.OrderBy(entry => entry.Sequence).ToList();
                    if (ordered.Count > 0)
                    {
                        string message = ordered[0].Message;
                        if (ordered.Count > 1)
                        {
                            message = message + "... +" + (ordered.Count - 1) + " more";
                        }
                        return message;
                    }
                }
                catch { }
                return null;
            }

            private sealed class LogEntry
            {
                public long Sequence;
                /// <summary>
                /// Volatile so a message replaced by Update on one thread is visible to
                /// TakeOldestMessage reading on another.
                /// </summary>
                public volatile string Message;
            }
        }

        /// <summary>
        /// The caller fills ScriptDirectory, FileName and lastModified before Probe runs; Probe
        /// only ever sets the three flags to true and never clears them.
        /// </summary>
        private sealed class FileCheckState
        {
            public string ScriptDirectory;
            public string FileName;
            public bool isInstalled;
            public bool hasValidState;
            public bool needsUpdate;
            public DateTime lastModified;

            internal void Probe()
            {
                var powerShell = PowerShell.Create();
                try
                {
                    // ScriptDirectory is passed as ProviderId and FileName as StageXmlPath.
                    powerShell.AddCommand("Get-StageSatus").AddParameter("ProviderId", ScriptDirectory).AddParameter("StageXmlPath", FileName);
                    var results = powerShell.Invoke().GetEnumerator();
                    try
                    {
                        while (results.MoveNext())
                        {
                            var result = results.Current;
                            // The null checks let a result without these properties leave the
                            // flags untouched. Any single "Ok" value among all returned objects is
                            // enough to set a flag.
                            if (result.Members["ComponentStatus"] != null)
                            {
                                if (result.Members["ComponentStatus"]?.Value?.ToString() == "Ok")
                                {
                                    isInstalled = true;
                                }
                            }
                            if (result.Members["AppProvisioningStatus"] != null)
                            {
                                if (result.Members["AppProvisioningStatus"]?.Value?.ToString() == "Ok")
                                {
                                    hasValidState = true;
                                }
                            }
                        }
                    }
                    finally
                    {
                        results?.Dispose();
                    }
                }
                finally
                {
                    powerShell?.Dispose();
                }
                if (isInstalled)
                {
                    // DateTime.MinValue means there is no reference time, so no update check runs.
                    // A missing manifest sets needsUpdate. So does one last written before
                    // lastModified: a manifest written at 10:00 against a lastModified of 10:05
                    // gets flagged.
                    if (lastModified != DateTime.MinValue)
                    {
                        var manifestPath = Path.Combine(AppControlDeployer.BuildPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ScriptDirectory, FileName), "AppXManifest.xml");
                        if (File.Exists(manifestPath))
                        {
                            if (File.GetLastWriteTimeUtc(manifestPath) >= lastModified) return;
                        }
                        needsUpdate = true;
                    }
                }
            }
        }

        private sealed class CopyState
        {
            public string ScriptRoot;
            public string Name;
            public string PackageVersion;
            public string DownloadUrl;
            public bool hasFailed;
            public bool IsPresent;
            public bool IsWarningOnly;
            public string FileSuffix;

            /// <summary>
            /// The caller presets hasFailed; this method can only clear it. When the flag is still
            /// set at the end, a copy into the staging path is made.
            /// </summary>
            internal void Install()
            {
                Collection<PSObject> results = default;
                var powerShell = PowerShell.Create();
                try
                {
                    powerShell.AddCommand("Get-StageSatus").AddParameter("ProviderId", ScriptRoot).AddParameter("StageXmlPath", Name);
                    results = powerShell.Invoke();
                    if (results.Count > 0)
                    {
                        var enumerator = results.GetEnumerator();
                        try
                        {
                            while (enumerator.MoveNext())
                            {
                                var result = enumerator.Current;
                                // These members are read without null checks. A missing property
                                // throws, which lands in the catch below and is logged as warning
                                // 10500; flags already set before the throw stay set.
                                if (result.Members["ComponentStatus"].Value.ToString() == "Ok")
                                {
                                    IsPresent = true;
                                }
                                if (result.Members["AppProvisioningStatus"].Value.ToString() == "Ok")
                                {
                                    IsWarningOnly = true;
                                }
                            }
                        }
                        finally
                        {
                            enumerator?.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.SessionLog.WriteEntryWithId("Exception in GetStageStatus.ps1: " + ex.Message, EventLogEntryType.Warning, 10500);
                }
                finally
                {
                    powerShell?.Dispose();
                }
                // Only the Temp folder itself is created here; the FileSuffix subfolder in the
                // staged path below is not.
                var tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\AppBraleRia\Temp";
                if (Directory.Exists(tempFolder) == false)
                {
                    Directory.CreateDirectory(tempFolder);
                }
                string AppManifestPathForStageOp = tempFolder + @"\" + FileSuffix + "\\" + PackageVersion;
                if (File.Exists(AppManifestPathForStageOp))
                {
                    // When the staged file differs and provisioning was "Ok", hasFailed is cleared
                    // and no copy happens; when it differs without that status, only the log entry
                    // is written. When the files are identical, hasFailed is cleared only if the
                    // component status was "Ok". When no staged file exists, hasFailed is left as
                    // the caller set it.
                    bool filesIdentical = ServiceFileManager.FilesAreIdentical(DownloadUrl, AppManifestPathForStageOp);
                    if (filesIdentical == false)
                    {
                        if (IsWarningOnly == false)
                        {
                            NorreVik.SessionLog.WriteEntryWithId("Extracted " + PackageVersion + " from json primary data & saved in " + DownloadUrl + ".", EventLogEntryType.Information, 11799);
                        }
                        else
                        {
                            NorreVik.SessionLog.WriteEntryWithId("Extracted " + PackageVersion + " from json primary data, singed by MSIX, & saved in " + DownloadUrl + ".", EventLogEntryType.Information, 11800);
                            hasFailed = false;
                        }
                    }
                    if (filesIdentical)
                    {
                        if (IsPresent)
                        {
                            hasFailed = false;
                        }
                    }
                }
                // Reached with hasFailed still true when none of the clearing cases above applied,
                // so DownloadUrl is copied to AppManifestPathForStageOp.
                if (hasFailed)
                {
                    ServiceFileManager.CopyFileWithTimestamp(DownloadUrl, AppManifestPathForStageOp);
                }
            }
        }

        /// <summary>
        /// Plain data holder with no logic of its own; its fields are read and written by code that
        /// works with the worker.
        /// </summary>
        private sealed class PackageState
        {
            public bool IsEnabled;
            public string Message;
            public int Code;
            public bool IsPending;
        }

        private sealed partial class GroupWorker
        {
            /// <summary>
            /// Each GroupWorker carries its own ActivityLog and PackageState references.
            /// </summary>
            public ActivityLog Log;
            public PackageState State;
        }
    }
}
