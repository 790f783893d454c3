using System;
using System.Diagnostics;

namespace NorreVik
{
    public partial class NorreVik
    {
        /// <summary>
        /// The main sync sequence (tMain, the custom sync commands, the boot run and the command
        /// file, through StartWorkers). The share caches are refreshed first because every later
        /// pass reads AppControlDeployer.AllItems; certificates come before the MSIX pass so the
        /// packages they sign can be staged; the shared package containers follow the packages
        /// they group; the App-V reconcile and the shared-configuration registration follow the
        /// App-V publish. IsRunning keeps two sequences from overlapping and is set only after the
        /// refresh, since RefreshIfDue skips while it is set. isFirstRun adds the certificate
        /// import; isQuietRun leaves out the start and end entries in the main log.
        /// </summary>
        internal static void RunAsyncSequence(bool isFirstRun, bool isQuietRun)
        {
            AppControlDeployer.RefreshIfDue();

            lock (SequenceLock)
            {
                if (IsRunning)
                    return;
                IsRunning = true;
            }

            try
            {
                if (!isQuietRun)
                    MainLog.WriteEntry("Sync sequence started.", EventLogEntryType.Information);
                if (isFirstRun)
                    RunStep(AppControlDeployer.ProcessGroups);
                RunStep(AppControlDeployer.RunSync);
                RunStep(SharedContainerSync.SyncSafely);
                RunStep(AppControlDeployer.LocalStore);
                RunStep(AppAttachManager.SyncAppvItems);
                RunStep(AppAttachManager.Synchronize);
                RunStep(RunItemSyncWithTimeout);
                RunStep(AppAttachManager.RefreshPackageRegistry);
                if (!isQuietRun)
                    MainLog.WriteEntry("Sync sequence finished.", EventLogEntryType.Information);
            }
            finally
            {
                IsRunning = false;
            }
        }

        private static readonly object SequenceLock = new object();

        /// <summary>
        /// A failing step is logged and the sequence goes on with the next one.
        /// </summary>
        private static void RunStep(Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                MainLog.WriteEntry(step.Method.Name + ": " + ex.Message, EventLogEntryType.Warning);
            }
        }
    }
}
