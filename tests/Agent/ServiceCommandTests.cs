using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using NorreVik;
using ValnoTix.Tests.Storage;
using Windows.Management.Deployment;
using Xunit;

namespace ValnoTix.Tests.Agent
{
    /// <summary>
    /// The custom commands, timers and boot-time jobs, called the way OnCustomCommand, the timer
    /// handlers and RunMonitorLoop call them behind the licence check.
    /// </summary>
    public class ServiceCommandTests
    {
        [Fact]
        public void CredentialRotationTakesTheNewAccountAndKeepsAPasswordItCannotParse()
        {
            bool console = global::NorreVik.NorreVik.IsConsoleMode;
            global::NorreVik.NorreVik.IsConsoleMode = true;
            try
            {
                var service = new global::NorreVik.NorreVik();
                char separator = (char)ConstantTable.e(632);

                ServiceCredentials.Password = "CONTOSO" + ResourceStringTable.GetString(80054) + "svc" + separator + "p" + separator + "w";
                service.SetAuthenticationStatus("rotation");
                Assert.Null(ServiceCredentials.Password);
                Assert.Equal("CONTOSO", ServiceCredentials.Domain);
                Assert.Equal("svc", ServiceCredentials.UserName);
                Assert.Equal(3, ServiceCredentials.SecurePassword.Length);

                ServiceCredentials.Password = "no separator";
                service.SetAuthenticationStatus("rotation");
                Assert.Equal("no separator", ServiceCredentials.Password);
                Assert.Equal("svc", ServiceCredentials.UserName);
            }
            finally
            {
                ServiceCredentials.Password = null;
                global::NorreVik.NorreVik.IsConsoleMode = console;
            }
        }

        [Fact]
        public void BootConfigurationIsSharedOnlyWhereTheMarkerFileStands()
        {
            string launcher = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string marker = Path.Combine(launcher, ResourceStringTable.GetString(14242), ResourceStringTable.GetString(8814), ResourceStringTable.GetString(8796));
            string saved = global::NorreVik.NorreVik.LauncherPath;
            try
            {
                Directory.CreateDirectory(launcher);
                global::NorreVik.NorreVik.LauncherPath = launcher;
                SystemConfigurator.LoadConfiguration();
                Assert.Equal(ConfigPaths.StorageLocation.Local, ConfigPaths.activeLocation);

                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                File.WriteAllText(marker, "");
                SystemConfigurator.LoadConfiguration();
                Assert.Equal(ConfigPaths.StorageLocation.Shared, ConfigPaths.activeLocation);
            }
            finally
            {
                global::NorreVik.NorreVik.LauncherPath = saved;
                ConfigPaths.ResolveLocation(saved);
                Directory.Delete(launcher, true);
            }
        }

        [Fact]
        public void BootCleanupFlagIsSetAndClearedAndTheMsixRootIsReadFromTheRegistry()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string saved = ServiceBootstrap.AdapterName;
            using (RegistryKey appx = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx"))
            {
                object previous = appx.GetValue("PackageRoot");
                try
                {
                    ServiceJobs.EnableRegistryFlag();
                    Assert.Equal(1, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxteVo\ValnoTix").GetValue("BootCleanupRunning"));
                    ServiceJobs.DisableRegistryFlag();
                    Assert.Equal(0, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxteVo\ValnoTix").GetValue("BootCleanupRunning"));

                    // The custom command's run without PowerShell. The service check after the root
                    // is read needs ServiceController.StartType, which Mono lacks.
                    appx.SetValue("PackageRoot", root);
                    ServiceBootstrap.SkipPowerShell = true;
                    Record.Exception(() => ServiceBootstrap.Initialize());
                    Assert.Equal(root, ServiceBootstrap.AdapterName);
                }
                finally
                {
                    ServiceBootstrap.SkipPowerShell = false;
                    if (previous == null)
                        appx.DeleteValue("PackageRoot", false);
                    else
                        appx.SetValue("PackageRoot", previous);
                    ServiceBootstrap.AdapterName = saved;
                }
            }
        }

        [Fact]
        public void BootSessionModeComesFromTheSettingsFileOrStaysAsItWas()
        {
            string shipped = File.ReadAllText(ServiceFileManager.ConfigFilePath);
            try
            {
                Assert.Equal(global::NorreVik.NorreVik.SessionMode, ServiceJobs.ReadConfigFile());

                var document = new System.Xml.XmlDocument();
                document.LoadXml(shipped);
                document.DocumentElement.AppendChild(document.CreateElement("SessionMode")).InnerText = ResourceStringTable.GetString(65485);
                document.Save(ServiceFileManager.ConfigFilePath);
                Assert.Equal(ResourceStringTable.GetString(65485), ServiceJobs.ReadConfigFile());
            }
            finally
            {
                File.WriteAllText(ServiceFileManager.ConfigFilePath, shipped);
            }
        }

        [Fact]
        public void BootPurgeEmptiesTheAppvPackageStore()
        {
            string package = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "App-V", Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(package, "Root"));
            File.WriteAllText(Path.Combine(package, "Root", "app.exe"), "");

            ServiceJobs.PurgeAppvDirectory();

            Assert.False(Directory.Exists(package));
        }

        [Fact]
        public void BootRemovesTheAttachedMsixPackagesAndKeepsInstalledOnesAndFrameworks()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string saved = ServiceBootstrap.AdapterName;
            try
            {
                ServiceBootstrap.AdapterName = Path.Combine(folder, "root");
                string attached = DeploySyncTests.Stage(DeploySyncTests.WriteManifest(Path.Combine(folder, "image", "Contoso.Attached"), "Contoso.Attached", "1.0.0.0", false));
                string framework = DeploySyncTests.Stage(DeploySyncTests.WriteManifest(Path.Combine(folder, "image", "Contoso.Runtime"), "Contoso.Runtime", "1.0.0.0", true));
                string installed = DeploySyncTests.Stage(DeploySyncTests.WriteManifest(Path.Combine(folder, "root", "Contoso.Installed"), "Contoso.Installed", "1.0.0.0", false));

                ServiceJobs.RemoveMsixPackages();

                var left = new PackageManager().FindPackages().Select(p => p.Id.FullName).ToList();
                Assert.DoesNotContain(attached, left);
                Assert.Contains(framework, left);
                Assert.Contains(installed, left);
            }
            finally
            {
                ServiceBootstrap.AdapterName = saved;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RemovalJobFileIsReadLineByLineAndThenDeleted()
        {
            // The job file path the command reads (a Windows path; MONO_IOMAP maps it here).
            string jobs = @"C:\ProgramData\ValnoTix\Installations\removeappx.temp";
            Directory.CreateDirectory(Path.GetDirectoryName(jobs));
            string user = new System.Security.Principal.NTAccount(Environment.UserDomainName, Environment.UserName).ToString();
            File.WriteAllLines(jobs, new[]
            {
                "not cipher text",
                PayloadCipher.Encrypt("True|Per Device|Contoso.App"),
                PayloadCipher.Encrypt("True|Per Device|Contoso.App\\anna|" + user),
            });

            SessionCleaner.ApplyCommandFiles();

            Assert.False(File.Exists(jobs));
            Assert.False(SessionMessenger.IsRunning);
        }

        [Fact]
        public void PrelaunchFilesAreClaimedForTheSessionUserAndBadOnesDropped()
        {
            Directory.CreateDirectory(ServiceFileManager.DataDirectory);
            string badName = Path.Combine(ServiceFileManager.DataDirectory, "prelaunch_nobody.cmd");
            string badId = Path.Combine(ServiceFileManager.DataDirectory, "prelaunch_" + Environment.UserName + "_bad.cmd");
            string noSession = Path.Combine(ServiceFileManager.DataDirectory, "prelaunch_someoneelse_tag.cmd");
            string good = Path.Combine(ServiceFileManager.DataDirectory, "prelaunch_" + Environment.UserName + "_tag.cmd");
            File.WriteAllText(badName, Guid.NewGuid().ToString());
            File.WriteAllText(badId, "no id|cust");
            File.WriteAllText(noSession, Guid.NewGuid().ToString());
            File.WriteAllText(good, Guid.NewGuid().ToString() + "|cust|DEPLOY-USER");

            PrelaunchManager.ProcessPrelaunchFiles();

            Assert.False(File.Exists(badName));
            Assert.False(File.Exists(badId));
            Assert.False(File.Exists(noSession + ".running"));
            Assert.False(File.Exists(good));
            // The launch thread has the claimed file and removes it when it ends.
            for (int i = 0; i < 100 && File.Exists(good + ".running"); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(good + ".running"));
        }

        [Fact]
        public void RetryAndScanTimersReachTheirJobs()
        {
            long log = AgentLog.Enable();
            bool console = global::NorreVik.NorreVik.IsConsoleMode;
            global::NorreVik.NorreVik.IsConsoleMode = true;
            string pending = ResourceStringTable.GetString(226745);
            try
            {
                File.WriteAllText(pending, "Contoso.Gone");
                var service = new global::NorreVik.NorreVik();
                service.OnRetryTimerElapsed(null, null);
                for (int i = 0; i < 100 && File.Exists(pending); i++)
                    Thread.Sleep(100);
                Assert.False(File.Exists(pending));

                // WMI is missing under Mono and logged; the start-type check after it needs
                // ServiceController.StartType, which Mono lacks.
                Record.Exception(() => service.OnSessionScanElapsed(null, null));
                Assert.Contains(ResourceStringTable.GetString(15061), AgentLog.Read(log));
            }
            finally
            {
                File.Delete(pending);
                global::NorreVik.NorreVik.IsConsoleMode = console;
            }
        }
    }
}
