using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Windows.Management.Deployment;

namespace NorreVik
{
    // The jobs that TryStartService, RunMonitorLoop and OnStop call behind the licence check.

    internal static partial class SystemConfigurator
    {
        /// <summary>
        /// Decides whether the configuration paths use the local or the shared layout, from the
        /// launcher path (ConfigPaths.BuildPath reads the result).
        /// </summary>
        internal static void LoadConfiguration()
        {
            try
            {
                ConfigPaths.StorageLocation location = ConfigPaths.ResolveLocation(NorreVik.LauncherPath);
                NorreVik.SessionLog.WriteEntryWithId("Configuration location: " + location.ToString(), EventLogEntryType.Information, 754);
            }
            catch (Exception ex)
            {
                NorreVik.SessionLog.WriteEntryWithId("Loading the configuration location failed: " + ex.Message, EventLogEntryType.Warning, 754);
            }
        }

        /// <summary>
        /// Runs the set-up script when the service it prepares is not in the expected start mode.
        /// </summary>
        internal static void RunBootstrapScript()
        {
            ServiceInspector.RunPowerShellScript();
        }

        /// <summary>
        /// Turns a disabled dependent service back on.
        /// </summary>
        internal static void RepairServices()
        {
            ServiceInspector.RestartServiceViaProcess();
        }
    }

    internal static partial class ServiceBootstrap
    {
        private const string AppxKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx";

        /// <summary>
        /// The root folder of the installed MSIX packages (the Appx PackageRoot of the machine,
        /// by default Program Files\WindowsApps).
        /// </summary>
        internal static string AdapterName = ReadPackageRoot();

        /// <summary>
        /// Set by the custom command that re-runs Initialize without its PowerShell step.
        /// </summary>
        internal static bool SkipPowerShell;

        /// <summary>
        /// Prepares the MSIX side: re-reads the package root, turns a disabled dependent service
        /// back on and, unless SkipPowerShell is set, runs the set-up script.
        /// </summary>
        internal static void Initialize()
        {
            AdapterName = ReadPackageRoot();
            NorreVik.ClientLog.WriteEntryWithId("MSIX package root: " + AdapterName + (Directory.Exists(AdapterName) ? "" : " (missing)"), EventLogEntryType.Information, 757);
            ServiceInspector.RestartServiceViaProcess();
            if (!SkipPowerShell)
                ServiceInspector.RunPowerShellScript();
        }

        private static string ReadPackageRoot()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AppxKeyPath))
                {
                    string root = key?.GetValue("PackageRoot") as string;
                    if (!string.IsNullOrEmpty(root))
                        return root;
                }
            }
            catch
            {
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        }
    }

    internal static partial class ServiceJobs
    {
        private const string AgentKeyPath = @"SOFTWARE\IxteVo\ValnoTix";
        private const string BootCleanupValueName = "BootCleanupRunning";

        /// <summary>
        /// The session mode written in the agent's settings file (its SessionMode element); the
        /// current mode when the file or the element is missing or empty.
        /// </summary>
        internal static string ReadConfigFile()
        {
            try
            {
                if (File.Exists(ServiceFileManager.ConfigFilePath))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(ServiceFileManager.ConfigFilePath);
                    string mode = document.DocumentElement.SelectSingleNode("SessionMode")?.InnerText.Trim();
                    if (!string.IsNullOrEmpty(mode))
                        return mode;
                }
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId("Reading " + ServiceFileManager.ConfigFilePath + " failed: " + ex.Message, EventLogEntryType.Warning, 758);
            }
            return NorreVik.SessionMode;
        }

        /// <summary>
        /// Marks in the agent's registry key that the boot-time cleanup is running.
        /// </summary>
        internal static void EnableRegistryFlag()
        {
            SetFlag(1);
        }

        internal static void DisableRegistryFlag()
        {
            SetFlag(0);
        }

        private static void SetFlag(int value)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKeyPath))
                    key.SetValue(BootCleanupValueName, value, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId("Setting " + BootCleanupValueName + " failed: " + ex.Message, EventLogEntryType.Warning, 758);
            }
        }

        /// <summary>
        /// Empties the App-V package store (ProgramData\App-V) left from before the reboot.
        /// </summary>
        internal static void PurgeAppvDirectory()
        {
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "App-V");
            if (!Directory.Exists(store))
                return;
            foreach (string directory in Directory.GetDirectories(store))
            {
                try
                {
                    Directory.Delete(directory, true);
                    NorreVik.SessionLog.WriteEntryWithId("Removed App-V package folder " + directory, EventLogEntryType.Information, 759);
                }
                catch (Exception ex)
                {
                    NorreVik.SessionLog.WriteEntryWithId("Removing App-V package folder " + directory + " failed: " + ex.Message, EventLogEntryType.Warning, 759);
                }
            }
        }

        /// <summary>
        /// Removes the attached MSIX packages left from before the reboot: the packages installed
        /// outside the package root (from attached images). Framework packages are kept.
        /// </summary>
        internal static void RemoveMsixPackages()
        {
            PackageManager manager = new PackageManager();
            foreach (var package in manager.FindPackages().ToList())
            {
                try
                {
                    string location = package.InstalledLocation?.Path;
                    if (package.IsFramework || string.IsNullOrEmpty(location) || location.StartsWith(ServiceBootstrap.AdapterName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var removal = manager.RemovePackageAsync(package.Id.FullName);
                    for (int waited = 0; removal.Status == Windows.Foundation.AsyncStatus.Started && waited < 600; waited++)
                        Thread.Sleep(100);
                    if (removal.Status != Windows.Foundation.AsyncStatus.Completed)
                        throw new InvalidOperationException(removal.Status.ToString());
                    NorreVik.ClientLog.WriteEntryWithId("Removed MSIX package " + package.Id.FullName, EventLogEntryType.Information, 760);
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId("Removing MSIX package " + package.Id.FullName + " failed: " + ex.Message, EventLogEntryType.Warning, 760);
                }
            }
        }
    }

    /// <summary>
    /// Watches the processes started from the launcher path and starts again the ones that have
    /// ended.
    /// </summary>
    internal static partial class ProcessMonitor
    {
        private static readonly object sync = new object();
        private static List<string> watched = new List<string>();

        internal static void Start()
        {
            lock (sync)
                watched = LauncherProcesses().Select(p => p.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            NorreVik.MainLog.WriteEntryWithId("Process monitor watches " + watched.Count.ToString() + " launcher processes", EventLogEntryType.Information, 761);
        }

        internal static void Stop()
        {
            lock (sync)
                watched.Clear();
        }

        internal static void Restart()
        {
            List<string> running = LauncherProcesses().Select(p => p.Value).ToList();
            lock (sync)
            {
                foreach (string path in watched.Where(w => !running.Contains(w, StringComparer.OrdinalIgnoreCase)))
                {
                    try
                    {
                        Process.Start(path)?.Dispose();
                        NorreVik.MainLog.WriteEntryWithId("Restarted " + path, EventLogEntryType.Information, 761);
                    }
                    catch (Exception ex)
                    {
                        NorreVik.MainLog.WriteEntryWithId("Restarting " + path + " failed: " + ex.Message, EventLogEntryType.Warning, 761);
                    }
                }
            }
        }

        private static IEnumerable<KeyValuePair<int, string>> LauncherProcesses()
        {
            if (string.IsNullOrEmpty(NorreVik.LauncherPath))
                yield break;
            foreach (Process process in Process.GetProcesses())
            {
                string path = null;
                try
                {
                    path = process.MainModule?.FileName;
                }
                catch
                {
                }
                process.Dispose();
                if (path != null && path.StartsWith(NorreVik.LauncherPath, StringComparison.OrdinalIgnoreCase))
                    yield return new KeyValuePair<int, string>(0, path);
            }
        }
    }
}
