using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using EvdeZa;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace ValnoTix.Tests.EvdeZa
{
    public class WorkspaceRefreshTests
    {
        private static string Payload(params UserSettingExecutionData[] items)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(items)));
        }

        [Fact]
        public void LauncherArgumentIsReadBackIntoTheSameRequest()
        {
            string argument = PrelaunchRequest.BuildLauncherArguments("setting-7", 3, @"C:\Apps\My App.exe", "/a \"b c\"", @"C:\Apps", "My App", false, true);

            PrelaunchRequest request = PrelaunchRequest.TryParse(argument);

            Assert.Equal("setting-7", request.SettingId);
            Assert.Equal(3, request.EntryIndex);
            Assert.Equal(@"C:\Apps\My App.exe", request.TargetPath);
            Assert.Equal("/a \"b c\"", request.Arguments);
            Assert.Equal(@"C:\Apps", request.WorkingDirectory);
            Assert.Equal("My App", request.DisplayName);
            Assert.False(request.HasPrelaunch);
            Assert.True(request.HasPostlaunch);
        }

        [Fact]
        public void ServiceModeWritesUserVariablesInExecutionOrderWithoutDuplicates()
        {
            string name = "EVDEZA_TEST_" + Guid.NewGuid().ToString("N");
            try
            {
                ServiceMode.Run(Payload(
                    new UserSettingExecutionData { Id = "2", Type = "EnvironmentVariable", ExecutionOrder = 2, Data = new Dictionary<string, string> { { "Name", name }, { "Value", @"C:\B\;C:\C" }, { "Append", "true" } } },
                    new UserSettingExecutionData { Id = "1", Type = "EnvironmentVariable", ExecutionOrder = 1, Data = new Dictionary<string, string> { { "Name", name }, { "Value", @"C:\A;C:\B" }, { "Append", "false" } } }));

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Environment"))
                    Assert.Equal(@"C:\A;C:\B;C:\C", key.GetValue(name));
                Assert.Equal(@"C:\A;C:\B;C:\C", Environment.GetEnvironmentVariable(name));
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Environment"))
                    key.DeleteValue(name, false);
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        [Fact]
        public void ServiceModeExecutionDeletesTheReportedShortcutsAndTheItemsControlFiles()
        {
            string id = "evdeza-" + Guid.NewGuid().ToString("N");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string control = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValnoTix", "ProcessManageControl");
            Directory.CreateDirectory(desktop);
            Directory.CreateDirectory(control);
            string shortcut = Path.Combine(desktop, id + ".lnk");
            string[] deleted = { shortcut, Path.Combine(control, id + ".lock"), Path.Combine(control, id + "_0.stat"), Path.Combine(control, id + "_12.stat") };
            string kept = Path.Combine(control, id + "_old.stat");
            foreach (string file in deleted)
                File.WriteAllText(file, "");
            File.WriteAllText(kept, "");
            try
            {
                ServiceMode.Run(Payload(new UserSettingExecutionData { Id = id, FriendlyName = "App", Type = "Execution", Data = new Dictionary<string, string> { { "Report", "DESKTOP:" + id + ".lnk||DESKTOP:missing-" + id + ".lnk" } } }));

                foreach (string file in deleted)
                    Assert.False(File.Exists(file), file);
                Assert.True(File.Exists(kept));
            }
            finally
            {
                foreach (string file in deleted)
                    File.Delete(file);
                File.Delete(kept);
            }
        }

        [Fact]
        public void ProcessMonitorReturnsOnlyAfterTheProcessHasEnded()
        {
            string exe = Path.Combine(Path.GetTempPath(), "evz" + Guid.NewGuid().ToString("N").Substring(0, 8));
            File.Copy("/bin/sleep", exe);
            try
            {
                Process process = Process.Start(new ProcessStartInfo(exe, "1") { UseShellExecute = false });

                Assert.True(ProcessJob.MonitorProcessExitAsync(process, exe, "test", CancellationToken.None).Wait(TimeSpan.FromSeconds(30)));

                Assert.True(process.HasExited);
            }
            finally
            {
                File.Delete(exe);
            }
        }
    }
}
