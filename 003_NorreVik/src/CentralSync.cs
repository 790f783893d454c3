using System;
using System.Diagnostics;
using System.Threading;

namespace NorreVik
{
    /// <summary>
    /// Pushes this machine's session state (the users logged on and their packages) into the
    /// machine's state file on central storage (PathConfiguration.StatePath, under Settings2.Tag).
    /// Runs on logoff and on the restart timer when Settings2.IsReplicated or IsRevoked is set.
    /// The work is SessionInventoryExporter.Export with a null mode, which takes its package
    /// kinds from the current settings rather than from a storage command.
    /// </summary>
    internal static class CentralSync
    {
        private static readonly object SyncLock = new object();

        internal static void SyncToCentral()
        {
            // A logoff and the timer can fire together; a sync already running covers both.
            if (!Monitor.TryEnter(SyncLock))
                return;

            try
            {
                // Without a storage root there is no state path, and the exporter would fail
                // before it clears its own re-entry flag.
                if (string.IsNullOrEmpty(PathConfiguration.StatePath))
                {
                    if (NorreVik.SuppressLogs)
                        NorreVik.MainLog.WriteEntryWithId("Central sync skipped: no storage path is set.", EventLogEntryType.Warning, ConstantTable.e(65));
                    return;
                }

                SessionInventoryExporter.Export(null);
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId("Central sync failed: " + ex.Message, EventLogEntryType.Warning, ConstantTable.e(65));
            }
            finally
            {
                Monitor.Exit(SyncLock);
            }
        }
    }
}
