using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace NorreVik
{
    /// <summary>
    /// The periodic and on-demand checks of the services the agent depends on (SessionScanTimer,
    /// PollTimer and the custom commands).
    /// </summary>
    internal static class NodeValidator
    {
        private static int running;

        /// <summary>
        /// Reads the WMI state and the start mode of the dependent service and logs the result.
        /// </summary>
        internal static void RunScan()
        {
            ServiceInspector.CheckWmiState();
            ServiceInspector.CheckServiceStartType();
            if (!ServiceInspector.WmiCheckPassed)
                NorreVik.SessionLog.WriteEntryWithId("Service scan: the WMI state check did not pass", EventLogEntryType.Warning, 762);
        }

        /// <summary>
        /// Turns a disabled dependent service back on.
        /// </summary>
        internal static void RunSecondaryScan()
        {
            SystemConfigurator.RepairServices();
        }

        /// <summary>
        /// Both scans, once at a time; a request while one runs is dropped.
        /// </summary>
        internal static void RunQueuedCheck()
        {
            if (Interlocked.Exchange(ref running, 1) == 1)
            {
                NorreVik.SessionLog.WriteEntryWithId("Service check already running; request dropped", EventLogEntryType.Information, 762);
                return;
            }
            try
            {
                RunScan();
                RunSecondaryScan();
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        }
    }

    /// <summary>
    /// The session-side command jobs of OnCustomCommand.
    /// </summary>
    internal static class SessionCleaner
    {
        /// <summary>
        /// Runs the queued command files: the prelaunch requests and the package removal jobs.
        /// </summary>
        internal static void ApplyCommandFiles()
        {
            PrelaunchManager.ProcessPrelaunchFiles();
            SessionMessenger.ProcessQueue();
        }

        /// <summary>
        /// Logs the user sessions off through the deferred logoff job.
        /// </summary>
        internal static void KickMatchingSessions(bool includeDisconnected, bool includeActive)
        {
            NorreVik.ClientLog.WriteEntryWithId("Session logoff requested (disconnected: " + includeDisconnected.ToString() + ", active: " + includeActive.ToString() + ")", EventLogEntryType.Information, 763);
            AppControlDeployer.LogOffUserSessions();
        }

        /// <summary>
        /// This command is logged and left unapplied.
        /// </summary>
        internal static void Start2()
        {
            NorreVik.ClientLog.WriteEntryWithId("Session command: this command is not handled; ignored", EventLogEntryType.Warning, 763);
        }
    }

    /// <summary>
    /// Takes new service credentials: a plain Password set since the last apply is parsed into
    /// the account used for every later logon session.
    /// </summary>
    internal static class AuthRotator
    {
        internal static bool ShouldCheckRotation()
        {
            return !string.IsNullOrEmpty(ServiceCredentials.Password);
        }

        internal static void ApplyRotation(string status)
        {
            NorreVik.MainLog.WriteEntryWithId("Credential rotation: " + status, EventLogEntryType.Information, 764);
            if (ServiceCredentials.TryParseCredentials(ServiceCredentials.Password))
                ServiceCredentials.Password = null;
        }
    }

    /// <summary>
    /// Runs the pending package work (RetryTimer and the App Control policy) for at most the given
    /// time; the work goes on in the background after the timeout.
    /// </summary>
    internal static class PendingTaskRunner
    {
        internal static void Run(int timeoutSeconds)
        {
            Thread worker = new Thread(() => AppControlDeployer.RunPendingPackageCleanup()) { IsBackground = true };
            worker.Start();
            if (timeoutSeconds > 0 && !worker.Join(TimeSpan.FromSeconds(timeoutSeconds)))
                NorreVik.ClientLog.WriteEntryWithId("Pending package work still running after " + timeoutSeconds.ToString() + " s", EventLogEntryType.Warning, 765);
        }
    }

    /// <summary>
    /// The user settings loaded by SettingsSync.LoadUserSettings: the capture sites.
    /// </summary>
    internal static class UserSettingsCache
    {
        internal static List<CaptureSite> Assignments
        {
            get { return CaptureRegistry.Sites; }
        }
    }
}
