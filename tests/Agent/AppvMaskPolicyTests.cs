using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NorreVik;
using Xunit;

namespace ValnoTix.Tests.Agent
{
    public class AppvMaskPolicyTests : IDisposable
    {
        private readonly string share = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<string> localFiles = new List<string>();
        private readonly string launcherPath = global::NorreVik.NorreVik.LauncherPath;
        private readonly string tempPath = PathConfiguration.TempPath;
        private readonly string logFilePath = PathConfiguration.LogFilePath;
        private readonly string serviceDirectory = PathConfiguration.ServiceDirectory;
        private readonly List<ConnectionSettings> sharedLists = new List<ConnectionSettings>(SharedLists.Items);

        public AppvMaskPolicyTests()
        {
            Directory.CreateDirectory(share);
        }

        public void Dispose()
        {
            global::NorreVik.NorreVik.LauncherPath = launcherPath;
            PathConfiguration.TempPath = tempPath;
            PathConfiguration.LogFilePath = logFilePath;
            PathConfiguration.ServiceDirectory = serviceDirectory;
            SharedLists.Items.Clear();
            SharedLists.Items.AddRange(sharedLists);
            foreach (string file in localFiles)
                File.Delete(file);
            Directory.Delete(share, true);
        }

        private static string S(int id)
        {
            return ResourceStringTable.GetString(id);
        }

        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(share, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private void UseShare(string domain)
        {
            global::NorreVik.NorreVik.LauncherPath = share;
            SharedLists.Items.Clear();
            SharedLists.Items.Add(new ConnectionSettings { Host = "h", Domain = domain, Entries = new List<RuleEntry> { new RuleEntry { Label = share, IsActive = true } } });
        }

        [Fact]
        public void AppvPublishOfOneRecordWritesItsStatusToTheUserLogAndStopsAtPowerShell()
        {
            string user = @"CONTOSO\" + Path.GetRandomFileName().Replace(".", "");
            string userLog = Path.Combine(AgentLogger.LogDirectory, user.ToLower().Replace('\\', '_') + ".log");
            localFiles.Add(userLog);
            // The logon flow opens the user's log before it hands the user's App-V records on.
            AppAttachManager.ProcessUserSession(user, 11, true, false, true, false, false);
            string package = Write("Viewer.appv", "appv");
            var record = new SessionRecord { Title = S(175662), Schedule = S(168083), Owner = S(168053), Status = S(168582), Source = "Viewer", Target = "2.0", Mode = Guid.NewGuid().ToString(), Path = Guid.NewGuid().ToString(), Location = package };

            object ran = typeof(AppAttachManager).GetMethod("ExecuteWithCache", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { record, user, "S-1-5-21-1-2-3-1101", 0, false, true });

            Assert.False((bool)ran);
            Assert.Contains(record.Status + S(168631) + record.Source + S(168637) + record.Target, File.ReadAllText(userLog));
            Assert.True(File.Exists(package));
        }

        [Fact]
        public void DeploymentConfigIsAppliedOnlyWhenNewerThanTheLocalOneAndForItsPackage()
        {
            // Ids that are not GUIDs: a GUID is formatted by a hidden format string.
            string packageId = "Viewer-" + Path.GetRandomFileName(), versionId = "2-" + Path.GetRandomFileName();
            string local = AppControlDeployer.BuildConfigPath(packageId, versionId);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            try
            {
                File.WriteAllText(local, "<" + S(72011) + "/>");
                File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddDays(-1));
                var item = new Item { AppvDeploymentConfigFile = Write("Viewer_DeploymentConfig.xml", "<" + S(71882) + " " + S(71849) + "=\"{" + packageId + "}\"/>") };
                var published = new Item { AppvItemId = packageId, AppvItemVersionId = versionId, AppvItemName = "Viewer" };

                Assert.True(AppControlDeployer.IsUpdateNeeded(item, packageId, versionId, out bool missing));
                Assert.False(missing);
                // Past the package check the configuration goes to the App-V client through
                // PowerShell, which gives no shell here.
                Assert.Throws<NullReferenceException>(() => AppControlDeployer.DeployItem(item, published, false));
                Assert.False(AppControlDeployer.DeployItem(item, new Item { AppvItemId = "Editor", AppvItemVersionId = versionId }, false));

                File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddDays(1));
                Assert.False(AppControlDeployer.IsUpdateNeeded(item, packageId, versionId, out missing));
                File.Delete(local);
                Assert.True(AppControlDeployer.IsUpdateNeeded(item, packageId, versionId, out missing));
                Assert.True(missing);
            }
            finally
            {
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), S(70269)), true);
            }
        }

        [Fact]
        public void DeploymentConfigRefreshClearsItsTempFolderAndTheUpdatingFlag()
        {
            Directory.CreateDirectory(S(80321));
            global::NorreVik.NorreVik.IsUpdating = true;

            AppControlDeployer.SyncDeploymentConfigs();

            Assert.False(Directory.Exists(S(80321)));
            Assert.False(global::NorreVik.NorreVik.IsUpdating);
        }

        [Fact]
        public void ShareMaskRulesReplaceLocalRuleFilesAndAreCopiedOnlyWhenChanged()
        {
            UseShare("MG1");
            PathConfiguration.TempPath = null;
            string rules = @"Fxr\AppMask64\4.0\HandlerData\Viewer\".Replace('\\', Path.DirectorySeparatorChar);
            string fxr = Write(rules + "FXRUser.xml", "<rules/>");
            Write(rules + "FXAUser.xml", "<assignments/>");
            // Whole seconds: Mono sets file times to the microsecond only.
            File.SetLastWriteTimeUtc(fxr, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            string stale = Path.Combine(AppControlDeployer.ReadInstallPath(), "Old.fxr");
            string localFxr = Path.Combine(AppControlDeployer.ReadInstallPath(), "FXRUser.xml");
            localFiles.AddRange(new[] { stale, localFxr, Path.Combine(AppControlDeployer.ReadInstallPath(), "FXAUser.xml") });
            File.WriteAllText(stale, "old");

            AppAttachManager.RefreshPackageRegistry();

            Assert.False(File.Exists(stale));
            Assert.Equal("<rules/>", File.ReadAllText(localFxr));
            Assert.Equal(File.GetLastWriteTimeUtc(fxr), File.GetLastWriteTimeUtc(localFxr));
            Assert.True(File.Exists(localFiles[2]));

            // A local copy with the share's name and time counts as applied and is left alone.
            File.WriteAllText(localFxr, "<edited/>");
            File.SetLastWriteTimeUtc(localFxr, File.GetLastWriteTimeUtc(fxr));
            AppAttachManager.RefreshPackageRegistry();
            Assert.Equal("<edited/>", File.ReadAllText(localFxr));
        }

        [Fact]
        public void MachineGroupMaskRulesOfThisMachinesGroupsAreApplied()
        {
            UseShare("MG1");
            PathConfiguration.TempPath = Write("Mask_Location", "");
            PathConfiguration.LogFilePath = Write("MachineGroups.xml", "<MachineGroupRules>"
                + "<Rule><MachineGroup>mg1</MachineGroup><RuleName>Viewer</RuleName></Rule>"
                + "<Rule><MachineGroup>MG9</MachineGroup><RuleName>Editor</RuleName></Rule></MachineGroupRules>");
            foreach (string name in new[] { "Viewer.fxr", "Viewer.fxa", "Editor.fxr", "Editor.fxa" })
                Write(Path.Combine("AppMasking", "Rules", name), name);
            string folder = AppControlDeployer.ReadInstallPath();
            localFiles.AddRange(new[] { ServiceFileManager.ServiceLogPath, Path.Combine(folder, "Old.fxa"), Path.Combine(folder, "Viewer.fxr"), Path.Combine(folder, "Viewer.fxa"), Path.Combine(folder, "Editor.fxr") });
            File.WriteAllText(localFiles[1], "old");

            AppAttachManager.RefreshPackageRegistry();

            Assert.False(File.Exists(localFiles[1]));
            Assert.Equal("Viewer.fxr", File.ReadAllText(localFiles[2]));
            Assert.Equal("Viewer.fxa", File.ReadAllText(localFiles[3]));
            Assert.False(File.Exists(localFiles[4]));
        }

        [Fact]
        public void AppControlPoliciesFromTheShareAreCachedWithTheirHashAndRemovedWhenDisabled()
        {
            PathConfiguration.ServiceDirectory = Write("Assignments.xml", "<x/>");
            string policy = Write("{0B1C2D3E-0000-4000-8000-000000000001}.cip", "policy");
            string cache = Path.GetDirectoryName(Path.Combine(ServiceFileManager.DataDirectory, "AppControl", "x"));
            Directory.CreateDirectory(cache);
            string stale = Path.Combine(cache, "{0B1C2D3E-0000-4000-8000-000000000009}.cip");
            localFiles.AddRange(new[] { stale, Path.Combine(cache, Path.GetFileName(policy)) });
            File.WriteAllText(stale, "old");

            // The logon flow syncs the policies on a first pass.
            AppAttachManager.ProcessUserSession(@"CONTOSO\policy", 12, false, true, false, false, false);

            AppControlItem cached = Assert.Single(AppControlDeployer.LoadAppControlItems());
            Assert.Equal(Path.GetFileName(policy), Path.GetFileName(cached.CachedPath));
            Assert.Equal(AppControlDeployer.ComputeSha256(policy), cached.Sha256);

            AppAttachManager.SetEnabledState(false);
            Assert.Empty(AppControlDeployer.LoadAppControlItems());
        }

        [Fact]
        public void WildcardConditionsMatchAnyPatternOfTheList()
        {
            char separator = (char)ConstantTable.e(217);
            string patterns = "Kiosk" + separator + " Pilot ";
            Assert.True(ConditionMatcher.MatchesWildcardList(S(135142) + "pilot" + S(148140), patterns));
            Assert.False(ConditionMatcher.MatchesWildcardList("Pilot", patterns));
            Assert.True(ConditionMatcher.MatchesWildcardList(null, ""));
        }
    }
}
