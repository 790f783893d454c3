using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NorreVik.Uimp
{
    /// <summary>
    /// Gets the token of the user logged on to a terminal-services session, or of a running
    /// process, for impersonation. The caller owns and disposes the handle.
    /// </summary>
    internal static class TokenAccessor
    {
        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_IMPERSONATE = 0x0004;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenImpersonation = 2;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out SafeAccessTokenHandle token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out SafeAccessTokenHandle token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(SafeAccessTokenHandle existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out SafeAccessTokenHandle newToken);

        internal static SafeAccessTokenHandle GetUserToken(int sessionId)
        {
            SafeAccessTokenHandle sessionToken;
            if (!WTSQueryUserToken((uint)sessionId, out sessionToken))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            using (sessionToken)
                return Duplicate(sessionToken);
        }

        internal static SafeAccessTokenHandle GetProcessToken(int processId)
        {
            using (Process process = Process.GetProcessById(processId))
            {
                SafeAccessTokenHandle processToken;
                if (!OpenProcessToken(process.Handle, TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_IMPERSONATE, out processToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                using (processToken)
                    return Duplicate(processToken);
            }
        }

        private static SafeAccessTokenHandle Duplicate(SafeAccessTokenHandle token)
        {
            SafeAccessTokenHandle duplicate;
            if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenImpersonation, out duplicate))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return duplicate;
        }
    }
}
