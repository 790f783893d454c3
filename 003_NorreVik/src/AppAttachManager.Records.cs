using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Clears the user's flag value in HKU\&lt;SID&gt; (request.Host) through RegistryHelper's
        /// delete action, which removes the value only while it is 0.
        /// </summary>
        private static void ResetUserRegistry(SessionRequest request)
        {
            RegistryHelper(request, ResourceStringTable.GetString(215445));
        }

        /// <summary>
        /// Unpublishes the obsolete records in the given order: each record is run once with the
        /// remove status that ProcessAppvItem acts on, then gets its own status back, since the
        /// records are shared with other users' passes. A failed record is logged and the rest
        /// still run.
        /// </summary>
        internal static void ProcessPackages(List<SessionRecord> records, string targetName, int attempts, bool isFirstPass, bool isDeferred)
        {
            foreach (var record in records)
            {
                string status = record.Status;
                try
                {
                    record.Status = ResourceStringTable.GetString(171427);
                    ExecuteWithCache(record, targetName, null, attempts, Settings2.IsHeartbeatOn, isDeferred);
                }
                catch (Exception ex)
                {
                    NorreVik.SessionLog.WriteEntryWithId("Unable to remove package " + record.Source + " from " + targetName + ": " + ex.Message, EventLogEntryType.Warning, 1152);
                }
                finally
                {
                    record.Status = status;
                }
            }
        }
    }
}
