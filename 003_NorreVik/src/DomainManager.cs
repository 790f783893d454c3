using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorreVik
{
    /// <summary>
    /// Whether the computer is joined to a domain. Where the join state cannot be read (no
    /// netapi32), the computer counts as not joined.
    /// </summary>
    internal static class DomainManager
    {
        private const int NetSetupDomainName = 3;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int joinStatus);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The state at startup; a failed check is logged once here and reads as not joined.
        /// </summary>
        internal static bool CheckDomainMembership()
        {
            try
            {
                return ReadJoinState();
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntry(ex.Message, EventLogEntryType.Warning);
                return false;
            }
        }

        internal static bool IsComputerInDomain()
        {
            try
            {
                return ReadJoinState();
            }
            catch
            {
                return false;
            }
        }

        private static bool ReadJoinState()
        {
            IntPtr nameBuffer;
            int joinStatus;
            int error = NetGetJoinInformation(null, out nameBuffer, out joinStatus);
            if (nameBuffer != IntPtr.Zero)
                NetApiBufferFree(nameBuffer);
            if (error != 0)
                throw new System.ComponentModel.Win32Exception(error);
            return joinStatus == NetSetupDomainName;
        }
    }
}
