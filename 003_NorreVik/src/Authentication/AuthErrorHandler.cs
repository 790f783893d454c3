/*
 * Decides whether an exception counts as a storage authentication failure, and rate-limits the
 * event-log entries written for such failures. All callers share one timestamp, guarded by a lock.
 * If a call falls inside the throttle window, it logs a warning. Otherwise the
 * stored-configuration check chooses between an informational entry and an error entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using ValnoTix.Storage;

namespace NorreVik.Authentication
{
    internal static class AuthErrorHandler
    {
        /// <summary>
        /// Guards lastNotifiedUtc so that the read, compare and update in
        /// CheckAndMarkNotifyThrottle happen as one step across threads.
        /// </summary>
        private static readonly object throttleLock = new object();
        /// <summary>
        /// Starts at MinValue, so the elapsed time on the first call exceeds any window and that
        /// call is never throttled.
        /// </summary>
        private static DateTime lastNotifiedUtc = DateTime.MinValue;
        private static readonly TimeSpan throttleWindow = TimeSpan.FromSeconds(ConstantTable.h(9));

        /// <summary>
        /// Checks each exception down the InnerException chain. It returns true at the first level
        /// that matches the detector, UnauthorizedAccessException or an IOException HRESULT, and
        /// false for null or at the end of the chain.
        /// </summary>
        private static bool IsAzureAuthFailure(global::System.Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (AzureAuthFailureDetector.IsAzureAuthFailure(ex))
            {
                return true;
            }

            if (ex is global::System.UnauthorizedAccessException)
            {
                return true;
            }

            var ioe = ex as global::System.IO.IOException;
            if (ioe != null)
            {
                int hr = Marshal.GetHRForException(ioe);
                if (hr == ConstantTable.e(1431) || hr == ConstantTable.e(1432))
                {
                    return true;
                }
            }

            if (ex.InnerException != null)
            {
                return IsAzureAuthFailure(ex.InnerException);
            }

            return false;
        }

        /// <summary>
        /// Returns false only for an unthrottled failure with no valid stored configuration, and
        /// true otherwise. Every path writes exactly one log entry.
        /// </summary>
        private static bool CheckAndMarkNotifyThrottle(global::System.Exception ex, string blobTarget)
        {
            var now = DateTime.UtcNow;

            lock (throttleLock)
            {
                // A throttled call leaves lastNotifiedUtc unchanged, so the window runs from the
                // last unthrottled notification.
                if (now - lastNotifiedUtc < throttleWindow)
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(175929) + (blobTarget ?? ResourceStringTable.GetString(175828)) + ResourceStringTable.GetString(175810) + ((long)(now - lastNotifiedUtc).TotalSeconds).ToString() + ResourceStringTable.GetString(168152) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(386));
                    return true;
                }

                var configured = global::NorreVik.ServiceBootstrap2.HasValidStoredConfiguration();
                // Any call that passes the window check resets the timestamp, whether it then logs
                // Information or Error.
                lastNotifiedUtc = global::System.DateTime.UtcNow;

                if (configured)
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(175929) + (blobTarget ?? ResourceStringTable.GetString(175828)) + ResourceStringTable.GetString(167271) + ex.Message, EventLogEntryType.Information, ConstantTable.e(1433));
                    return true;
                }

                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(175929) + (blobTarget ?? ResourceStringTable.GetString(175828)) + ResourceStringTable.GetString(167151) + ex.Message, EventLogEntryType.Error, ConstantTable.e(814));
                return false;
            }
        }
    }
}
