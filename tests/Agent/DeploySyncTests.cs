using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NorreVik;
using ValnoTix.Storage;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Xunit;

namespace ValnoTix.Tests.Agent
{
    public class DeploySyncTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<ConnectionSettings> savedLists = SharedLists.Items;
        private readonly List<Item> savedItems = AppControlDeployer.AllItems;
        private readonly string savedDescription = Settings2.Description, savedLauncher = global::NorreVik.NorreVik.LauncherPath;
        private readonly bool savedDebug = Settings2.IsDebugMode, savedMetrics = Settings2.IsMetricsOn, savedTelemetry = Settings2.IsTelemetryOn;

        public DeploySyncTests()
        {
            Directory.CreateDirectory(root);
            AppControlDeployer.AllItems = new List<Item>();
        }

        public void Dispose()
        {
            SharedLists.Items = savedLists;
            AppControlDeployer.AllItems = savedItems;
            Settings2.Description = savedDescription;
            global::NorreVik.NorreVik.LauncherPath = savedLauncher;
            Settings2.IsDebugMode = savedDebug;
            Settings2.IsMetricsOn = savedMetrics;
            Settings2.IsTelemetryOn = savedTelemetry;
            Directory.Delete(root, true);
        }

        // A package folder with its manifest; returns the manifest path.
        private string WritePackage(string folder, string name, string version)
        {
            return WriteManifest(Path.Combine(root, folder), name, version, false);
        }

        internal static string WriteManifest(string path, string name, string version, bool framework)
        {
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "AppxManifest.xml"),
                "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                "<Identity Name=\"" + name + "\" Publisher=\"CN=Contoso\" Version=\"" + version + "\" ProcessorArchitecture=\"x64\"/>" +
                "<Properties><Framework>" + framework.ToString().ToLowerInvariant() + "</Framework></Properties></Package>");
            return Path.Combine(path, "AppxManifest.xml");
        }

        internal static string Stage(string manifest)
        {
            PackageManager manager = new PackageManager();
            new DeploymentWaiter(manager.StagePackageAsync(new Uri(manifest), null, DeploymentOptions.None)).WaitOrCancel(TimeSpan.FromSeconds(30));
            return manager.FindPackages().Single(p => p.InstalledLocation.Path == Path.GetDirectoryName(manifest)).Id.FullName;
        }

        // The share folder, made the one configured share.
        private string UseShare()
        {
            string share = Path.Combine(root, "share");
            Directory.CreateDirectory(share);
            SharedLists.Items = new List<ConnectionSettings>
            {
                new ConnectionSettings { Host = "g", Entries = new List<RuleEntry> { new RuleEntry { Label = share, IsActive = true } } }
            };
            return share;
        }

        private static void WriteShareCache(string file, string share, params SharedContentCacheItem[] items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (FileStream stream = File.Create(file))
                SharedContentCacheLoader.WriteToStream(new SharedContentCacheFile { ContentShare = share, ScanCompleted = true, Items = items.ToList() }, stream);
        }

        private Item ShareItem(string share, string name, string version)
        {
            return new Item
            {
                Typeis = S(32486), itemType = S(24780), Contentshareunc = share,
                Path = WritePackage("share/" + name + version, name, version),
                MsixItemName = name, MsixItemVersion = version, MsixItemFullPackageName = name + "_" + version + "_x64__h91ms92gdsmmt"
            };
        }

        [Fact]
        public void MainSyncRefreshesTheShareCacheIntoTheCatalogue()
        {
            string share = UseShare();
            WriteShareCache(Path.Combine(SharedContentCacheFile.GetRootPath(share), SharedContentCacheFile.Filename), share,
                new SharedContentCacheItem { Path = "p.msix" });
            Settings2.Description = root;
            // The refresh runs only when the launcher path is reachable and debug and metrics are on.
            Settings2.IsDebugMode = Settings2.IsMetricsOn = true;
            global::NorreVik.NorreVik.LauncherPath = root;

            global::NorreVik.NorreVik.RunAsyncSequence(false, true);

            Assert.True(File.Exists(AppControlDeployer.GetCacheFilePath(share)));
            Assert.Equal(share, AppControlDeployer.AllItems.Single(i => i.Path == "p.msix").Contentshareunc);
            Assert.True(AppControlDeployer.HasChanged);
        }

        [Fact]
        public void MsixPassStagesTheLatestSharePackageAndLeavesOtherShares()
        {
            string share = UseShare();
            AppControlDeployer.AllItems.Add(ShareItem(share, "Contoso.Pass", "1.0.0.0"));
            AppControlDeployer.AllItems.Add(ShareItem(share, "Contoso.Pass", "2.0.0.0"));
            AppControlDeployer.AllItems.Add(ShareItem(Path.Combine(root, "other"), "Contoso.Other", "1.0.0.0"));
            try
            {
                AppControlDeployer.RunSync();

                Assert.NotNull(new PackageManager().FindPackage(AppControlDeployer.AllItems[1].MsixItemFullPackageName));
                Assert.Null(new PackageManager().FindPackage(AppControlDeployer.AllItems[0].MsixItemFullPackageName));
                Assert.Null(new PackageManager().FindPackage(AppControlDeployer.AllItems[2].MsixItemFullPackageName));
            }
            finally
            {
                AppControlDeployer.RemovePackageIfPresent(AppControlDeployer.AllItems[1].MsixItemFullPackageName);
            }
        }

        [Fact]
        public void AttachPassCompletesTheDiskFieldsAndStopsAtTheDiskMount()
        {
            string share = UseShare();
            File.WriteAllText(Path.Combine(share, "app.vhdx"), "");
            Item item = new Item
            {
                Typeis = S(24741), itemType = S(24722), Contentshareunc = share, MsixItemName = "Contoso.Attach", MsixItemVersion = "1.0.0.0",
                MsixItemFullPackageName = "Contoso.Attach_1.0.0.0_x64__share", AppAttachDiskpath = Path.Combine(share, "app.vhdx"),
                AppAttachVolumeGuid = Guid.NewGuid().ToString()
            };
            AppControlDeployer.AllItems.Add(item);
            Settings2.IsTelemetryOn = true;

            AppControlDeployer.RunSync();

            Assert.Equal("vhdx", item.AppAttachDiskType);
            Assert.Null(new PackageManager().FindPackage(item.MsixItemFullPackageName));
            Assert.True(StagingStateManager.TryBegin(item.MsixItemFullPackageName, "test"));
            StagingStateManager.Complete(item.MsixItemFullPackageName);
        }

        [Fact]
        public void StartupImportLoadsKnownSharesAndDeletesBrokenCaches()
        {
            string caches = Path.Combine(root, "SharedContentCaches");
            string share = UseShare();
            WriteShareCache(Path.Combine(caches, "a", "SharedContentCache.xml"), share, new SharedContentCacheItem { Path = "known" });
            WriteShareCache(Path.Combine(caches, "b", "SharedContentCache.xml"), Path.Combine(root, "gone"), new SharedContentCacheItem { Path = "unknown" });
            string broken = Path.Combine(caches, "c", "SharedContentCache.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(broken));
            File.WriteAllText(broken, "{");
            Settings2.Description = root;

            AppControlDeployer.ReportCleanup();
            // A second load replaces the share's items instead of adding them again.
            AppControlDeployer.ReportCleanup();

            Assert.Equal("known", AppControlDeployer.AllItems.Single().Path);
            Assert.False(File.Exists(broken));
        }

        [Fact]
        public void PendingListRemovesItsPackagesAndIsDeleted()
        {
            string fullName = Stage(WritePackage("pending", "Contoso.Pending", "1.0.0.0"));
            string list = S(226745);
            File.WriteAllText(list, fullName + Environment.NewLine);
            try
            {
                AppControlDeployer.RunPendingPackageCleanup();

                Assert.Null(new PackageManager().FindPackage(fullName));
                Assert.False(File.Exists(list));
                Assert.False(AppControlDeployer.ForceRefresh);
            }
            finally
            {
                File.Delete(list);
            }
        }

        [Fact]
        public void UnusedPackagesAreRemovedOnlyWhenNoOtherWorkerHoldsThem()
        {
            string fullName = Stage(WritePackage("unused", "Contoso.Unused", "1.0.0.0"));
            Assert.True(StagingStateManager.TryBegin(fullName, "other"));
            try
            {
                AppAttachManager.RunLocked(new List<string> { fullName }, false);
                Assert.NotNull(new PackageManager().FindPackage(fullName));
            }
            finally
            {
                StagingStateManager.Complete(fullName);
            }

            AppAttachManager.RunLocked(new List<string> { fullName }, false);

            Assert.Null(new PackageManager().FindPackage(fullName));
        }

        [Fact]
        public void LogoffCleanupRunsThroughAndReleasesItsGuard()
        {
            long log = AgentLog.Enable();
            AppControlDeployer.LogOffUserSessions();

            // The stand-in lists one session, so the work waits for none to be left, and no attached
            // package is pending removal.
            string logged = AgentLog.Read(log);
            Assert.Contains(S(203420) + "0", logged);
            Assert.Contains(S(204490), logged);
            Assert.Contains(S(197045), logged);
            Assert.False(AppControlDeployer.CleanupRunning);
        }

        [Fact]
        public void HealthFollowsThePackageAndItsStageEvents()
        {
            string absent = "Contoso.Health_1.0.0.0_x64__absent";
            Assert.Equal(MsixHealthState.NotInstalled, StagingStateManager.GetHealth(absent, true, false, true).State);
            Assert.Contains(absent, StagingStateManager.GetStageValueNames());
            PackageDeployer.CleanupStagedPackages();
            Assert.DoesNotContain(absent, StagingStateManager.GetStageValueNames());

            string manifest = WritePackage("health", "Contoso.Health", "1.0.0.0");
            string fullName = Stage(manifest);
            try
            {
                Assert.True(StagingStateManager.GetHealth(fullName, true, false, true).NeedsAttention);
                // A failed deployment is recorded as a stage event that blocks the package for a while.
                string bad = Path.Combine(root, "bad", "AppxManifest.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(bad));
                File.WriteAllText(bad, "<Package/>");
                Assert.False(AppControlDeployer.DeployPackage(null, true, false, bad, fullName));
                Assert.Equal(MsixHealthState.Blocked, StagingStateManager.GetHealth(fullName, true, false, false).State);
                Assert.Equal(MsixHealthState.Ok, StagingStateManager.GetHealth(fullName, true, true, false).State);
                StagingStateManager.ClearReported(fullName);
                File.Delete(manifest);
                Assert.Equal(MsixHealthState.Corrupted, StagingStateManager.GetHealth(fullName, true, false, false).State);
            }
            finally
            {
                AppControlDeployer.RemovePackageIfPresent(fullName);
            }
        }

        [Fact]
        public void OnlyAStrictlyNewerVersionOfTheSameIdentityCounts()
        {
            Assert.True(AppControlDeployer.AppSettings("A_2.0.0.0_x64__p", "A_1.9.0.0_x64__p"));
            Assert.False(AppControlDeployer.AppSettings("A_1.0.0.0_x64__p", "A_1.0.0.0_x64__p"));
            Assert.False(AppControlDeployer.AppSettings("A_2.0.0.0_x64__p", "A_1.0.0.0_x64__q"));
            Assert.False(AppControlDeployer.AppSettings("A_2.0.0.0_x64_p", "A_1.0.0.0_x64_p"));
        }

        [Fact]
        public void RuntimeIsStagedFromTheBundledPackageForAChildThatNeedsIt()
        {
            string publisher = "CN=Runtime" + Path.GetRandomFileName();
            string child = Path.Combine(root, "child");
            Directory.CreateDirectory(child);
            File.WriteAllText(Path.Combine(child, "AppxManifest.xml"),
                "<Package><Identity Name=\"Contoso.Child\" Publisher=\"CN=Contoso\" Version=\"1.0.0.0\" ProcessorArchitecture=\"x64\"/>" +
                "<" + S(16682) + " " + S(16570) + "=\"" + S(16567) + "\" " + S(16660) + "=\"" + publisher + "\" " + S(16602) + "=\"1.4.0.0\"/></Package>");
            string childName = Stage(Path.Combine(child, "AppxManifest.xml"));
            string bundle = RuntimeInstaller.ManifestPath;
            Directory.CreateDirectory(Path.GetDirectoryName(bundle));
            using (ZipArchive zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open()))
                    writer.Write("<Package><Identity Name=\"" + S(17442) + "\" Publisher=\"" + publisher + "\" Version=\"1.4.1.0\" ProcessorArchitecture=\"x64\"/></Package>");
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(S(46404)).Open()))
                    writer.Write("<r><" + S(43418) + " " + S(46276) + "=\"" + S(46147) + "\" " + S(46251) + "=\"" + publisher + "\" " + S(46221) + "=\"1.4.1.0\"/></r>");
            }
            try
            {
                RuntimeInstaller.InstallPendingItems(new List<Item> { new Item { MsixItemTargetLocation = S(16535), MsixItemFullPackageName = childName } }, "test");

                Package runtime = Assert.Single(new PackageManager().FindPackages(S(17442), publisher));
                Assert.StartsWith(S(17442) + "_1.4.1.0_", runtime.Id.FullName);
                AppControlDeployer.RemovePackageIfPresent(runtime.Id.FullName);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(bundle), true);
                AppControlDeployer.RemovePackageIfPresent(childName);
            }
        }

        private static string S(int id)
        {
            return ResourceStringTable.GetString(id);
        }
    }
}
