using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NorreVik.Uimp
{
    /// <summary>
    /// Starts a program in a terminal-services session as the session's user (CreateProcessAsUser
    /// with the user's token). Returns "prefix&lt;sep&gt;pid&lt;sep&gt;working folder" on success; throws on failure.
    /// </summary>
    internal static class ProcessLauncher
    {
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NO_WINDOW = 0x08000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUserW(SafeAccessTokenHandle token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>visible: show a window on the user's desktop (false starts the host without one).</summary>
        internal static string CreateProcessAsUser(int sessionId, string application, string arguments, string workingDirectory, bool visible)
        {
            using (SafeAccessTokenHandle token = TokenAccessor.GetUserToken(sessionId))
            {
                IntPtr environment = IntPtr.Zero;
                try
                {
                    if (!CreateEnvironmentBlock(out environment, token, false))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    STARTUPINFO startup = new STARTUPINFO();
                    startup.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                    startup.lpDesktop = @"winsta0\default";
                    string commandLine = "\"" + application + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
                    uint flags = CREATE_UNICODE_ENVIRONMENT | (visible ? 0u : CREATE_NO_WINDOW);
                    PROCESS_INFORMATION info;
                    if (!CreateProcessAsUserW(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment, workingDirectory, ref startup, out info))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    CloseHandle(info.hThread);
                    CloseHandle(info.hProcess);
                    char separator = (char)ConstantTable.e(217);
                    return ResourceStringTable.GetString(213515) + separator + info.dwProcessId + separator + (workingDirectory ?? "");
                }
                finally
                {
                    if (environment != IntPtr.Zero)
                        DestroyEnvironmentBlock(environment);
                }
            }
        }
    }
}
