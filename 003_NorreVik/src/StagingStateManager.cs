using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace NorreVik
{
    /// <summary>
    /// Staging claims, pending attempts, retry backoff and the stage records of the packages this
    /// agent deploys. Claims, attempts and backoff live in this process; stage records are also
    /// written under the agent's registry key so a restart still finds what was staged.
    /// </summary>
    internal static class StagingStateManager
    {
        internal static readonly TimeSpan OperationTimeout = TimeSpan.FromMinutes(10);
        internal static readonly TimeSpan ShortRetryDelay = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan LongRetryDelay = TimeSpan.FromMinutes(15);
        internal static readonly TimeSpan PendingCheckDelay = TimeSpan.FromMinutes(2);
        internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);

        // The agent's own key (AgentLogger reads its settings there); stage records go below it.
        private const string StageKeyPath = @"SOFTWARE\IxteVo\ValnoTix\Staging";
        private const string ManifestFileName = "AppxManifest.xml";

        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<string, string> Claims = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Attempts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> StageRecords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Backoff> Backoffs = new Dictionary<string, Backoff>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, StageEvent> Events = new Dictionary<string, StageEvent>(StringComparer.OrdinalIgnoreCase);

        private sealed class Backoff
        {
            internal int Failures;
            internal DateTime LastFailureUtc;
        }

        private sealed class StageEvent
        {
            internal string Source;
            internal string Detail;
            internal DateTime RecordedUtc;
        }

        /// <summary>
        /// Reads the health of an installed package. checkFiles also requires the manifest in its
        /// folder; ignoreBlock skips a recent stage event that would report Blocked; track keeps a
        /// stage record for the package so CleanupStagedPackages looks at it later.
        /// </summary>
        internal static PackageHealthInfo GetHealth(string packageFullName, bool checkFiles, bool ignoreBlock, bool track)
        {
            PackageHealthInfo health = new PackageHealthInfo();
            if (string.IsNullOrEmpty(packageFullName))
                return health;

            if (track)
                WriteStageRecord(packageFullName, DateTime.UtcNow.ToString("o"));

            if (!ignoreBlock)
            {
                lock (SyncRoot)
                {
                    StageEvent stageEvent;
                    if (Events.TryGetValue(packageFullName, out stageEvent))
                    {
                        if (DateTime.UtcNow - stageEvent.RecordedUtc < LongRetryDelay)
                        {
                            health.State = MsixHealthState.Blocked;
                            health.Source = stageEvent.Source;
                            health.Detail = stageEvent.Detail;
                            return health;
                        }
                        Events.Remove(packageFullName);
                    }
                }
            }

            try
            {
                Package package = new PackageManager().FindPackage(packageFullName);
                if (package == null)
                {
                    health.State = MsixHealthState.NotInstalled;
                    return health;
                }

                health.Source = package.InstalledLocation == null ? "" : package.InstalledLocation.Path;
                if (checkFiles && !File.Exists(GetPackagePath(package, packageFullName)))
                {
                    health.State = MsixHealthState.Corrupted;
                    health.Detail = GetPackagePath(package, packageFullName);
                }
                else if (package.Status.VerifyIsOK())
                {
                    health.State = MsixHealthState.Ok;
                }
                else
                {
                    health.State = MsixHealthState.Broken;
                }
            }
            catch (Exception ex)
            {
                health.State = MsixHealthState.Unknown;
                health.Detail = ex.Message;
            }

            if (track && health.State != MsixHealthState.Ok && health.State != MsixHealthState.NotInstalled)
            {
                lock (SyncRoot)
                    Reported.Add(packageFullName);
            }

            return health;
        }

        /// <summary>
        /// Claims a package (or any other staging slot) for one worker. Fails while another worker
        /// holds the claim or an earlier operation on it is still pending.
        /// </summary>
        internal static bool TryBegin(string key, string owner)
        {
            lock (SyncRoot)
            {
                if (Claims.ContainsKey(key) || Attempts.Contains(key))
                    return false;
                Claims[key] = owner ?? "";
                return true;
            }
        }

        internal static void Complete(string key)
        {
            lock (SyncRoot)
                Claims.Remove(key);
        }

        internal static bool IsStaging(string key)
        {
            lock (SyncRoot)
                return Claims.ContainsKey(key) || Attempts.Contains(key);
        }

        /// <summary>
        /// Waits until the key is neither claimed nor pending, or the timeout has passed. Returns
        /// true when it became free.
        /// </summary>
        internal static bool WaitUntilNotStaging(string key, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (IsStaging(key))
            {
                if (DateTime.UtcNow >= end)
                    return false;
                Thread.Sleep(500);
            }
            return true;
        }

        /// <summary>
        /// Marks an operation that is still running after its wait; the key stays busy until
        /// ReleaseAttempt.
        /// </summary>
        internal static void RecordAttempt(string key)
        {
            lock (SyncRoot)
                Attempts.Add(key);
        }

        internal static void ReleaseAttempt(string key)
        {
            lock (SyncRoot)
                Attempts.Remove(key);
        }

        /// <summary>
        /// False while the key is inside the wait after a failed attempt: ShortRetryDelay after the
        /// first failure, LongRetryDelay after more.
        /// </summary>
        internal static bool CheckBackoff(string key)
        {
            lock (SyncRoot)
            {
                Backoff backoff;
                if (!Backoffs.TryGetValue(key, out backoff))
                    return true;
                TimeSpan wait = backoff.Failures > 1 ? LongRetryDelay : ShortRetryDelay;
                return DateTime.UtcNow - backoff.LastFailureUtc >= wait;
            }
        }

        /// <summary>
        /// Records the outcome of an attempt: success clears the backoff, failure extends it.
        /// </summary>
        internal static void SetBlocked(string key, bool succeeded)
        {
            lock (SyncRoot)
            {
                if (succeeded)
                {
                    Backoffs.Remove(key);
                    return;
                }
                Backoff backoff;
                if (!Backoffs.TryGetValue(key, out backoff))
                {
                    backoff = new Backoff();
                    Backoffs[key] = backoff;
                }
                backoff.Failures++;
                backoff.LastFailureUtc = DateTime.UtcNow;
            }
        }

        internal static void ClearReported(string packageFullName)
        {
            lock (SyncRoot)
            {
                Reported.Remove(packageFullName);
                Events.Remove(packageFullName);
            }
        }

        internal static IEnumerable<string> GetStageValueNames()
        {
            lock (SyncRoot)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StageKeyPath, false))
                    {
                        if (key != null)
                        {
                            foreach (string name in key.GetValueNames())
                            {
                                if (!StageRecords.ContainsKey(name))
                                    StageRecords[name] = Convert.ToString(key.GetValue(name));
                            }
                        }
                    }
                }
                catch
                {
                }
                return StageRecords.Keys.ToList();
            }
        }

        internal static void ClearStageInRegistry(string packageFullName)
        {
            lock (SyncRoot)
            {
                StageRecords.Remove(packageFullName);
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StageKeyPath, true))
                    {
                        if (key != null)
                            key.DeleteValue(packageFullName, false);
                    }
                }
                catch
                {
                }
            }
        }

        private static void WriteStageRecord(string packageFullName, string value)
        {
            lock (SyncRoot)
            {
                StageRecords[packageFullName] = value;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StageKeyPath))
                    {
                        if (key != null)
                            key.SetValue(packageFullName, value);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The manifest of an installed package, in its install folder.
        /// </summary>
        internal static string GetPackagePath(Package package, string packageFullName)
        {
            if (package == null || package.InstalledLocation == null || string.IsNullOrEmpty(package.InstalledLocation.Path))
                return "";
            return Path.Combine(package.InstalledLocation.Path, ManifestFileName);
        }

        /// <summary>
        /// The HRESULT of a failed deployment operation in hexadecimal.
        /// </summary>
        internal static string DescribeDeploymentError(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, DeploymentResult result)
        {
            Exception error = operation == null ? null : operation.ErrorCode;
            if (error == null)
                return "";
            return "0x" + error.HResult.ToString("X8");
        }

        /// <summary>
        /// Deployment errors that carry an error text are the ones recorded as stage events.
        /// </summary>
        internal static bool IsExcludedPackage(string errorText)
        {
            return !string.IsNullOrEmpty(errorText);
        }

        /// <summary>
        /// Records a failed staging or registration for a package. GetHealth reports the package
        /// Blocked, with this source and detail, for LongRetryDelay unless the caller ignores it.
        /// </summary>
        internal static void LogStageEvent(string packageFullName, string source, string detail)
        {
            if (string.IsNullOrEmpty(packageFullName))
                return;
            lock (SyncRoot)
            {
                Events[packageFullName] = new StageEvent { Source = source ?? "", Detail = detail ?? "", RecordedUtc = DateTime.UtcNow };
            }
        }
    }
}
