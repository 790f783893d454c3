using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DorriTra;
using NorreVik;
using ValnoTix.Storage.Branding;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using Xunit;

namespace ValnoTix.Tests.DorriTra
{
    public class LauncherTests
    {
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [Fact]
        public void AgentXmlIsReadFromTheAgentsPipeAndTheNamedEntryIsPicked()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, AgentXml(Entry("Word", "true", "Contoso.Word", Detail("", "word.exe"))).ToString());
            StorageWatcher agent = new StorageWatcher(StringLookup.Get(19379), file);
            agent.Start();
            try
            {
                string xml = (string)Call(null, "GetAgentXmlData");

                WrapperOptions options = Pick(xml, "word", "");
                Assert.Equal("Contoso.Word", options.PackageName);
                Assert.Equal("word.exe", options.Command);
            }
            finally
            {
                agent.Stop();
                File.Delete(file);
            }
        }

        [Fact]
        public void DisabledAndIncompleteEntriesAreSkippedAndTheFullNamePicksTheDetail()
        {
            string xml = AgentXml(
                Entry("Word", "false", "Contoso.Off", Detail("", "off.exe")),
                Entry("Word", "true", "Contoso.Word", Detail("a", "a.exe"), Detail("b", "b.exe")),
                Entry("Word", "true", "", Detail("", "broken.exe"))).ToString();

            Assert.Equal("b.exe", Pick(xml, "Word", "b").Command);
            Assert.Equal("a.exe", Pick(xml, "Word", "").Command);
            Assert.Null(Pick(xml, "Word", "c"));
            Assert.Null(Pick(xml, "Excel", ""));
        }

        [Fact]
        public void WrapperConfigIsReadFromItsPipeAndTheIntervalIsClamped()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, E(21524,
                E(21291, E(21277, "pc1"), E(21323), E(21628, E(21651, "5"), E(21709, "false"),
                    new XElement(BrandingSettings.NodeName, new XElement("AccentColor", "#FF112233"))))).ToString());
            StorageWatcher agent = new StorageWatcher(StringLookup.ju(21516), file);
            agent.Start();
            try
            {
                // The config is read with a short connect timeout, so the pipe has to be up first.
                Assert.NotNull(HostServices.QueryAgent(StringLookup.ju(21516), 5000));
                WrapperConfig config = WrapperConfig.FromAgent(IntegerLookup.Get(34));

                Assert.Equal(IntegerLookup.ju(19), config.RefreshInterval);
                Assert.False(config.IsEnabled);
                Assert.Equal("#FF112233", config.Branding.AccentColor);
            }
            finally
            {
                agent.Stop();
                File.Delete(file);
            }
        }

        [Fact]
        public void ModernPackageIsWaitedForUntilTheAgentRegistersItOnRequest()
        {
            string folder = PackageFolder("Contoso.Wait");
            string request = StringLookup.Get(19246) + Environment.UserName;
            File.Delete(request);
            try
            {
                Package staged = Deploy(new PackageManager().StagePackageAsync(new Uri(folder), null, DeploymentOptions.None), folder);
                string version = string.Join(StringLookup.Get(19904), "1", "2", "3", "4");
                WrapperOptions options = new WrapperOptions { ProcessName = "Wait", PackageName = "Contoso.Wait", PackageVersion = version };

                // The agent answers the request file by registering the package for the user.
                Task agent = Task.Run(() =>
                {
                    while (File.Exists(request) == false)
                        Thread.Sleep(20);
                    Wait(new PackageManager().RegisterPackageByFullNameAsync(staged.Id.FullName, null, DeploymentOptions.None));
                });

                Package package = (Package)Call(Wrapper(), "WaitForModernPackage", options);

                Assert.True(agent.Wait(5000));
                Assert.Equal(staged.Id.FullName, package.Id.FullName);
                Assert.EndsWith(StringLookup.Get(19205) + "Wait", File.ReadAllText(request));
            }
            finally
            {
                File.Delete(request);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ModernApplicationStartsFromThePackageFolderWithTheEntrysArguments()
        {
            string folder = PackageFolder("Contoso.Start");
            try
            {
                Package package = Deploy(new PackageManager().AddPackageAsync(new Uri(folder), null, DeploymentOptions.None), folder);
                string script = Path.Combine(folder, "start.sh");
                File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > started.txt\n");
                Process.Start(new ProcessStartInfo("chmod", "+x " + script) { UseShellExecute = false }).WaitForExit();
                AgentWrapper wrapper = Wrapper();

                WrapperOptions missing = new WrapperOptions { CommandPath = Path.Combine(folder, "missing.sh") };
                Assert.False((bool)Call(wrapper, "StartModernApplication", package, missing));

                WrapperOptions options = new WrapperOptions { CommandPath = script, Arguments = "--open report" };
                Assert.True((bool)Call(wrapper, "StartModernApplication", package, options));

                string started = Path.Combine(folder, "started.txt");
                for (int i = 0; i < 100 && File.Exists(started) == false; i++)
                    Thread.Sleep(50);
                Assert.Equal("--open report", File.ReadAllText(started).Trim());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // The window host is left out: its type needs WPF, which Mono does not have.
        private static AgentWrapper Wrapper()
        {
            return new AgentWrapper(new string[0], null, Stopwatch.StartNew());
        }

        private static WrapperOptions Pick(string xml, string name, string fullName)
        {
            return (WrapperOptions)Call(Wrapper(), "SelectPackage", xml, name, fullName, false);
        }

        private static object Call(object target, string method, params object[] arguments)
        {
            return typeof(AgentWrapper).GetMethod(method, Any).Invoke(target, arguments);
        }

        private static XElement E(int id, params object[] content)
        {
            return new XElement(StringLookup.Get(id), content);
        }

        private static XElement AgentXml(params XElement[] entries)
        {
            return E(23563, entries);
        }

        // An entry of the modern kind: package name, enabled flag and its launch details.
        private static XElement Entry(string name, string enabled, string packageName, params XElement[] details)
        {
            return E(23733, E(23341, name), E(23342, enabled), E(23347, StringLookup.Get(23385)), E(23400, packageName), details);
        }

        private static XElement Detail(string fullName, string command)
        {
            return E(23132, E(23203, fullName), E(23173, command));
        }

        private static string PackageFolder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "dorritra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            new XElement("Package",
                new XElement("Identity", new XAttribute("Name", name), new XAttribute("Publisher", "CN=Contoso"),
                    new XAttribute("Version", "1.2.3.4"), new XAttribute("ProcessorArchitecture", "x64")))
                .Save(Path.Combine(folder, "AppxManifest.xml"));
            return folder;
        }

        private static Package Deploy(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, string folder)
        {
            Wait(operation);
            foreach (Package package in new PackageManager().FindPackages())
                if (package.InstalledLocation.Path == folder)
                    return package;
            return null;
        }

        private static void Wait(IAsyncInfo operation)
        {
            while (operation.Status == AsyncStatus.Started)
                Thread.Sleep(10);
            Assert.Equal(AsyncStatus.Completed, operation.Status);
        }
    }
}
