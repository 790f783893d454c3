using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        private static readonly HashSet<string> AppliedRecords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Before a forced registration, installs the built-in runtime that the staged package
        /// depends on, when its manifest names one and it is missing.
        /// </summary>
        internal static void ExtractPackage(string packageFullName, string displayName)
        {
            if (RuntimeInstaller.TryGetInstalledPackage(packageFullName, out Version version, out string familyName, out Windows.System.ProcessorArchitecture architecture))
            {
                if (RuntimeInstaller.InstallRuntime(version, familyName, architecture, packageFullName) == PackageOrigin.Missing)
                {
                    NorreVik.ClientLog.WriteEntryWithId(packageFullName + " for " + displayName + ": runtime " + familyName + " is missing.", EventLogEntryType.Warning, ConstantTable.e(1195));
                }
            }
        }

        /// <summary>
        /// True when the built-in runtime framework is installed on the machine.
        /// </summary>
        internal static bool IsFrameworkInstalled()
        {
            foreach (Windows.ApplicationModel.Package package in new PackageManager().FindPackages())
            {
                if (package.IsFramework && string.Equals(package.Id.Name, RuntimeInstaller.RuntimePackageName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for the operation's Completed handler to set signal, at most PendingCheckDelay.
        /// The operation is not cancelled; callers read its status, which may still be Started.
        /// </summary>
        internal static void WaitForDeployment(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, ManualResetEvent signal, string packageName, string displayName)
        {
            if (!signal.WaitOne(StagingStateManager.PendingCheckDelay))
            {
                NorreVik.ClientLog.WriteEntryWithId(packageName + " for " + displayName + ": no result after " + StagingStateManager.PendingCheckDelay.TotalMinutes.ToString() + " minutes, status " + operation.Status.ToString(), EventLogEntryType.Warning, ConstantTable.e(1039));
            }
        }

        /// <summary>
        /// True when the record (package id and version id) was already applied in this session.
        /// The first call for a session records it, so the record is applied once per session.
        /// </summary>
        internal static bool IsAppliedForSession(int sessionId, SessionRecord record)
        {
            lock (AppliedRecords)
            {
                return !AppliedRecords.Add(sessionId.ToString() + "|" + record.Mode + "|" + record.Path);
            }
        }

        /// <summary>
        /// True when the record's installed package (Notes) is Broken or misses its manifest.
        /// </summary>
        internal static bool IsPackageBroken(SessionRecord record)
        {
            MsixHealthState state = StagingStateManager.GetHealth(record.Notes, true, true, false).State;
            return state == MsixHealthState.Broken || state == MsixHealthState.Corrupted;
        }
    }
}
