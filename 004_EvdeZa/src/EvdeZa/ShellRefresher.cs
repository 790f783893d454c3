/*
 * Pushes changes out to the running Windows session and into this process. ShellRefresher wraps
 * shell, policy and broadcast calls, and each public method catches its own errors, so a failed
 * call does not stop the ones after it; RefreshAll runs them in a fixed order, beginning with a
 * wait for the shell window. EnvironmentSync snapshots user and machine environment variables from
 * the registry and, given an earlier snapshot, copies new or changed variables into the current
 * process and writes the outcome to the event log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace EvdeZa
{
    internal class ShellRefresher
    {
        private const int HWND_BROADCAST = 0xFFFF;
        private const int WM_SETTINGCHANGE = 0x001A;
        private const int SMTO_ABORTIFHUNG = 0x02;
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const int SHCNE_DRIVEADD = 0x00000100;
        private const int SHCNF_IDLIST = 0;
        private const int SHCNF_PATHW = 5;
        private const int SHCNF_FLUSH = 0x1000;

        #region DllImport
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool RefreshPolicyEx(bool adminPolicy, int methodFlags);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint wMsg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr lpdwResult);

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();
        #endregion DllImport

        /// <summary>
        /// Runs the shell-window wait and the drive and association notices first, then the user
        /// policy refresh, the Policy broadcast, and a last association notice.
        /// </summary>
        public static void RefreshAll()
        {
            RunRefreshSequence();
            RefreshUserPolicy();
            BroadcastSettingChangeOne();
            NotifyShellRefresh();
        }

        public static void NotifyShellAssociationsChanged()
        {
            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }

        public static void RunRefreshSequence()
        {
            try
            {
                WaitForShellWindow(60);
                NotifyNetworkDrives();
                // SHCNF_FLUSH makes the call return only after the shell has processed the notice.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }

        /// <summary>
        /// Polls every 500 ms; with seconds = 60 the limit is 60000 ms, so at most 120 polls, and a
        /// timeout returns quietly so the caller carries on anyway.
        /// </summary>
        private static void WaitForShellWindow(int seconds)
        {
            var elapsedTime = 0;
            var delay = 500;
            var maxTime = seconds * 1000;

            while (elapsedTime < maxTime)
            {
                if (GetShellWindow() != IntPtr.Zero)
                {
                    return;
                }
                System.Threading.Thread.Sleep(delay);
                elapsedTime += delay;
            }
        }

        private static void NotifyNetworkDrives()
        {
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Network)
                    {
                        // Copies the drive root, such as Z:\, into unmanaged UTF-16 memory because
                        // SHCNF_PATHW makes SHChangeNotify read a wide-character path pointer; the
                        // finally frees it even if the call throws.
                        var path = Marshal.StringToHGlobalUni(drive.Name);
                        try
                        {
                            SHChangeNotify(SHCNE_DRIVEADD, SHCNF_PATHW | SHCNF_FLUSH, path, IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(path);
                        }
                    }
                }
            }
            catch { }
        }

        public static void RefreshUserPolicy()
        {
            try
            {
                // false asks for user policy rather than computer policy, and 0 adds no flags; a
                // failure becomes a Win32Exception that the catch discards, so callers never see
                // it.
                if (!RefreshPolicyEx(false, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch { }
        }

        public static void BroadcastSettingChangeOne()
        {
            try
            {
                // Broadcasts WM_SETTINGCHANGE with the string Policy to top-level windows;
                // SMTO_ABORTIFHUNG skips hung windows, the 5000 ms timeout limits the wait, and
                // the result is ignored.
                SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Policy", SMTO_ABORTIFHUNG, 5000, out _);
            }
            catch { }
        }

        public static void BroadcastSettingChangeTwo()
        {
            try
            {
                // Same broadcast with the string intl; RefreshAll does not call it.
                SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "intl", SMTO_ABORTIFHUNG, 5000, out _);
            }
            catch { }
        }

        public static void NotifyShellRefresh()
        {
            try
            {
                // Unlike the notices in RunRefreshSequence, this one has no SHCNF_FLUSH, so it
                // does not wait for the shell to handle it.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }
    }

    internal static class EnvironmentSync
    {
        /// <summary>
        /// U| marks user-scope keys and M| machine-scope keys; both are two characters long, which
        /// ApplyEnvironmentChanges relies on when it strips them with Substring(2).
        /// </summary>
        const string env = "env|";
        const string env_user = "U|";
        const string env_machine = "M|";

        /// <summary>
        /// Both scopes share one case-insensitive map under their prefixes, so a user PATH and a
        /// machine Path stay separate entries as U|PATH and M|Path.
        /// </summary>
        internal static Dictionary<string, string> ReadRegistryEnvironment()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in NorreVik.EnvironmentVariableStore.ReadValues(Registry.CurrentUser, @"Environment"))
                result[env_user + entry.Key] = entry.Value;
            foreach (var entry in NorreVik.EnvironmentVariableStore.ReadValues(Registry.LocalMachine, @"System\CurrentControlSet\Control\Session Manager\Environment"))
                result[env_machine + entry.Key] = entry.Value;
            return result;
        }

        /// <summary>
        /// backup must use the same prefixed keys that ReadRegistryEnvironment returns, because
        /// each current entry is looked up there by its full key.
        /// </summary>
        internal static void ApplyEnvironmentChanges(Dictionary<string, string> backup, string msg)
        {
            try
            {
                var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var currentvars = ReadRegistryEnvironment();
                foreach (var entry in currentvars)
                {
                    // A name counts as changed when either of its scoped entries is new or differs
                    // ordinally; the HashSet keeps one bare name even if both scopes changed, and
                    // entries found only in backup are never visited.
                    if (!backup.TryGetValue(entry.Key, out var backupValue) || !string.Equals(backupValue, entry.Value, StringComparison.Ordinal))
                        changed.Add(entry.Key.Substring(2));
                }
                var changedvarnames = new List<string>();
                foreach (var varname in changed.OrderBy(s => currentvars.ContainsKey(env + s) ? 0 : 1))
                {
                    currentvars.TryGetValue(env_user + varname, out var var_user);
                    currentvars.TryGetValue(env_machine + varname, out var var_machine);
                    // Values are expanded against this process's current environment.
                    var user = var_user == null ? null : Environment.ExpandEnvironmentVariables(var_user);
                    var machine = var_machine == null ? null : Environment.ExpandEnvironmentVariables(var_machine);
                    var isPath = string.Equals(varname, @"PATH", StringComparison.OrdinalIgnoreCase);
                    // PATH joins machine then user, skipping empty parts and trimming trailing
                    // backslashes off each whole part, so machine C:\A;C:\B\ and user C:\U\ give
                    // C:\A;C:\B;C:\U. Any other name takes the user value, or the machine value
                    // when there is no user value.
                    var value = isPath ? string.Join(";", new[] { machine, user }.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.TrimEnd('\\'))) :
                                (user ?? machine);
                    // An empty result leaves the process variable as it was and keeps the name out
                    // of the log.
                    if (!string.IsNullOrEmpty(value))
                    {
                        Environment.SetEnvironmentVariable(varname, value, EnvironmentVariableTarget.Process);
                        changedvarnames.Add(varname);
                    }
                }
                // Only a non-empty list is logged, as information with event id 100; any exception
                // above is logged instead as a warning with event id 101, giving msg and the
                // exception message.
                if (changedvarnames.Count > 0)
                    EventlogWriter.WriteEventLog(@"Refreshed environment variables in " + msg + @": " + string.Join(", ", changedvarnames) + ResourceStringTable.LookupString(1008), EventLogEntryType.Information, 100);
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog(@"Refreshing environment variables in " + msg + @" failed with error: " + ex.Message, EventLogEntryType.Warning, 101);
            }
        }
    }
}
