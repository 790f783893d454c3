using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace NorreVik.Nimp
{
    internal enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        NewCredentials = 9
    }

    /// <summary>
    /// Logs the account on and impersonates it on the calling thread until disposed. With
    /// NewCredentials the local identity stays the same and the account is used only for outbound
    /// network access.
    /// </summary>
    internal sealed class LogonSession : IDisposable
    {
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

        private SafeAccessTokenHandle token;
        private WindowsIdentity identity;
        private WindowsImpersonationContext context;

        private LogonSession()
        {
        }

        internal static LogonSession Create(string domain, string userName, SecureString password, LogonType type)
        {
            // NewCredentials is accepted only by the WINNT50 provider.
            int provider = type == LogonType.NewCredentials ? LOGON32_PROVIDER_WINNT50 : LOGON32_PROVIDER_DEFAULT;
            IntPtr secret = password == null ? IntPtr.Zero : Marshal.SecureStringToGlobalAllocUnicode(password);
            LogonSession session = new LogonSession();
            try
            {
                if (!LogonUser(userName, domain, secret, (int)type, provider, out session.token))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                session.identity = new WindowsIdentity(session.token.DangerousGetHandle());
                session.context = session.identity.Impersonate();
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
            finally
            {
                if (secret != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(secret);
            }
        }

        public void Dispose()
        {
            context?.Undo();
            context = null;
            identity?.Dispose();
            identity = null;
            token?.Dispose();
            token = null;
        }
    }
}
