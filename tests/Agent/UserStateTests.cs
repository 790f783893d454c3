using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using Microsoft.Win32;
using NorreVik;
using Xunit;

namespace ValnoTix.Tests.Agent
{
    /// <summary>
    /// The user-state jobs: capture at logoff, the heartbeat's retry of pending uploads and the
    /// restore at logon, each started where the agent starts it, against a local folder or Azurite.
    /// </summary>
    public class UserStateTests : IDisposable
    {
        private readonly string host = "S-1-5-21-" + new Random().Next(1000000, 9999999);
        private readonly string store = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string hostFolder;
        private readonly string oldLauncherPath = global::NorreVik.NorreVik.LauncherPath;
        private readonly List<CaptureSite> oldSites = CaptureRegistry.Sites;
        private readonly bool oldTrace = Settings2.IsTraceEnabled, oldIndexed = Settings2.IsIndexed;

        public UserStateTests()
        {
            hostFolder = Path.Combine(ServiceFileManager.TempDirectory, host);
            Directory.CreateDirectory(hostFolder);
            Directory.CreateDirectory(store);
            global::NorreVik.NorreVik.LauncherPath = store;
            Settings2.IsTraceEnabled = Settings2.IsIndexed = true;
        }

        public void Dispose()
        {
            global::NorreVik.NorreVik.LauncherPath = oldLauncherPath;
            CaptureRegistry.Sites = oldSites;
            Settings2.IsTraceEnabled = oldTrace;
            Settings2.IsIndexed = oldIndexed;
            Directory.Delete(hostFolder, true);
            Directory.Delete(store, true);
            Registry.Users.DeleteSubKeyTree(host, false);
        }

        private static XmlDocument Site(Guid id, CaptureRuleKind kind, string pattern)
        {
            var document = new XmlDocument();
            document.LoadXml("<Site Id='" + id + "' Name='Office'><Rule Id='" + Guid.NewGuid() + "' Kind='" + kind + "' Pattern='" + pattern + "' Recurse='true'/></Site>");
            return document;
        }

        private static CaptureSite LoadedSite(XmlDocument document)
        {
            return new CaptureSite { Id = Guid.Parse(document.DocumentElement.GetAttribute("Id")), Name = "Office", IsEnabled = true, Document = document, Rules = CaptureRuleLoader.LoadCaptureRules(document, "Office") };
        }

        [Fact]
        public void LogoffCaptureWithoutAUserTokenDiscardsTheArchiveAndKeepsTheEarlierOne()
        {
            CaptureSite site = LoadedSite(Site(Guid.NewGuid(), CaptureRuleKind.Folder, "%USERPROFILE%\\Documents"));
            CaptureRegistry.Sites = new List<CaptureSite> { site };
            string key = ResourceStringTable.GetString(175043) + site.Id;
            string earlier = Path.Combine(hostFolder, key + ResourceStringTable.GetString(186213));
            File.WriteAllText(earlier, "earlier capture");

            DocumentSync.SyncFolder(3, @"CONTOSO\anna", new SessionRequest { Host = host, User = @"CONTOSO\anna" }, null, false);

            // WTSQueryUserToken is not there under Mono: no token, no profile, and the file rule fails.
            Assert.True(DocumentSync.WasRecentlySynced(host, TimeSpan.FromMinutes(1)));
            Assert.Equal("earlier capture", File.ReadAllText(earlier));
            Assert.False(File.Exists(Path.Combine(hostFolder, key + ResourceStringTable.GetString(182204))));
            Assert.False(File.Exists(Path.Combine(hostFolder, key + ResourceStringTable.GetString(186283))));
            Assert.False(Directory.Exists(Path.Combine(store, ConfigPaths.UserStateFolderName)));
        }

        /// <summary>A pending capture in the host folder: archive, manifest and marker, named as RetryPendingUploads reads them.</summary>
        private string WritePending(string account, DateTime capturedUtc, bool matching)
        {
            string name = ResourceStringTable.GetString(212956);
            File.WriteAllText(Path.Combine(hostFolder, ResourceStringTable.GetString(175816)), "");
            File.WriteAllText(Path.Combine(hostFolder, name), capturedUtc.ToString("o"));
            string zip = Path.Combine(hostFolder, name + ResourceStringTable.GetString(212950));
            File.WriteAllText(zip, "archive bytes");
            var manifest = new CaptureManifest { UserAccount = account, CapturedUtc = capturedUtc, Machine = "PC1", Sha256 = UserStateStorage.ComputeFileHash(zip, out long size), SizeBytes = matching ? size : size + 1 };
            UserStateStorage.WriteStateToPath(Path.Combine(hostFolder, name + ResourceStringTable.GetString(212947)), manifest);
            return name;
        }

        [Fact]
        public void HeartbeatRetryUploadsAPendingCaptureToAzureBlobStorage()
        {
            Azurite.ConfigureSas();
            string container = Azurite.NewContainer();
            global::NorreVik.NorreVik.LauncherPath = "azure://" + Azurite.Account + "/" + container;
            string name = WritePending(@"CONTOSO\anna", DateTime.UtcNow, true);

            DocumentSync.CleanupStaleFolders();

            Assert.False(File.Exists(Path.Combine(hostFolder, name)));
            var blob = Azurite.Service.GetBlobContainerClient(container).GetBlobClient(ConfigPaths.UserStateFolderName + "/CONTOSO_anna/" + name + "/state.zip");
            Assert.Equal("archive bytes", blob.DownloadContent().Value.Content.ToString());
            Assert.NotNull(UserStateStorage.GetStateTimestamp(UserStateStorage.BuildStatePath(@"CONTOSO\anna", name)));
        }

        [Fact]
        public void HeartbeatCopiesTheRoamingRulesAndLoadsTheirCaptureSites()
        {
            Guid siteId = Guid.NewGuid();
            string rules = ConfigPaths.GetRoamingRulesPath(store);
            Directory.CreateDirectory(Path.GetDirectoryName(rules));
            File.WriteAllText(rules, "<Sites>" + Site(siteId, CaptureRuleKind.Folder, "AppData\\Roaming\\Office").OuterXml + "</Sites>");
            string local = ServiceFileManager.CacheFilePath;
            string before = File.Exists(local) ? File.ReadAllText(local) : null;
            try
            {
                SettingsSync.PrepareStorageDirectory();
                SettingsSync.LoadUserSettings();

                Assert.Equal(siteId, Assert.Single(CaptureRegistry.Sites).Id);
                Assert.Equal(CaptureRuleKind.Folder, Assert.Single(CaptureRegistry.Sites[0].Rules).Kind);
            }
            finally
            {
                if (before == null) File.Delete(local); else File.WriteAllText(local, before);
            }
        }

        [Fact]
        public void RetryMovesASupersededCaptureAsideAndDropsOneThatNoLongerMatchesItsManifest()
        {
            string name = WritePending(@"CONTOSO\anna", DateTime.UtcNow.AddHours(-2), true);
            string statePath = UserStateStorage.BuildStatePath(@"CONTOSO\anna", name);
            string newer = Path.Combine(store, "newer.json");
            UserStateStorage.WriteStateToPath(newer, new CaptureManifest { UserAccount = @"CONTOSO\anna", CapturedUtc = DateTime.UtcNow });
            UserStateStorage.WriteStateFile(statePath, newer, newer, DateTime.UtcNow, TimeSpan.Zero, out _);

            DocumentSync.CleanupStaleFolders();

            Assert.True(File.Exists(Path.Combine(hostFolder, name + ResourceStringTable.GetString(212677))));
            Assert.False(File.Exists(Path.Combine(hostFolder, name)));

            Directory.Delete(Path.Combine(store, ConfigPaths.UserStateFolderName), true);
            WritePending(@"CONTOSO\anna", DateTime.UtcNow, false);
            DocumentSync.CleanupStaleFolders();
            Assert.False(File.Exists(Path.Combine(hostFolder, name)));
            Assert.Null(UserStateStorage.GetStateTimestamp(statePath));
        }

        [Fact]
        public void LogonRestoreImportsTheStoredStateOnceAndMarksTheSession()
        {
            Guid siteId = Guid.NewGuid();
            CaptureSite site = LoadedSite(Site(siteId, CaptureRuleKind.Registry, "[HKEY_CLASSES_ROOT]CLSID\\{" + Guid.NewGuid() + "}"));
            CaptureRegistry.Sites = new List<CaptureSite> { site };
            string key = ResourceStringTable.GetString(172095) + siteId;

            // ValidateArchive's total-size limit is a hidden number (ConstantTable.GetInt32(7)), so the
            // stored registry document is kept that small.
            string zip = Path.Combine(store, "state.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(ResourceStringTable.GetString(185032) + site.Rules[0].Id + ResourceStringTable.GetString(185026)).Open()))
                writer.Write("<a/>");
            string manifest = Path.Combine(store, "manifest.json");
            UserStateStorage.WriteStateToPath(manifest, new CaptureManifest { UserAccount = @"CONTOSO\anna", CapturedUtc = DateTime.UtcNow, Sha256 = UserStateStorage.ComputeFileHash(zip, out long size), SizeBytes = size });
            UserStateStorage.WriteStateFile(UserStateStorage.BuildStatePath(@"CONTOSO\anna", key), zip, manifest, DateTime.UtcNow, TimeSpan.Zero, out _);

            // The marker carries the session's logon time from the session list, so an earlier logon
            // in the same session id (other ticks) does not count as this one.
            Process process = Process.GetCurrentProcess();
            long logonTicks = process.StartTime.ToUniversalTime().Ticks;
            SettingsSync.ApplySettings(@"CONTOSO\anna", process.SessionId, new SessionRequest { Host = host, User = @"CONTOSO\anna" }, null, false, true, false);

            Assert.True(File.Exists(Path.Combine(hostFolder, key + ResourceStringTable.GetString(186285))));
            Assert.Contains(siteId, SessionMarkerStore.GetMatchingSessionIds(host, process.SessionId, logonTicks));
            Assert.DoesNotContain(siteId, SessionMarkerStore.GetMatchingSessionIds(host, process.SessionId, 0));
            Assert.DoesNotContain(siteId, SessionMarkerStore.GetMatchingSessionIds(host, process.SessionId + 1, logonTicks));
            Assert.Empty(Directory.GetFiles(hostFolder, key + ResourceStringTable.GetString(182204)));
        }

        [Fact]
        public void RegistryImportCreatesClsidKeysUnderTheUsersHiveAndSkipsKeysOutsideTheRule()
        {
            string clsid = "{" + Guid.NewGuid() + "}";
            var rule = new CaptureRule { Id = Guid.NewGuid(), Kind = CaptureRuleKind.Registry, Pattern = "[HKEY_CLASSES_ROOT]CLSID\\" + clsid, IsEnabled = true };
            var document = new XmlDocument();
            document.LoadXml("<Export><Key Path='CLSID\\" + clsid + "\\InprocServer32'><Value Name='' Type='1'>eAA=</Value></Key><Key Path='CLSID\\{00000000-0000-0000-0000-000000000001}'/></Export>");
            var options = new ImportOptions();

            RegistryXmlSerializer.ImportKeysFromXml(host, rule, document, options);

            using (RegistryKey restored = Registry.Users.OpenSubKey(host + "\\CLSID\\" + clsid + "\\InprocServer32"))
                Assert.NotNull(restored);
            Assert.Equal(1, options.KeyCount);
            Assert.Equal(1, options.SkippedCount);
            // The values are written by RegSetValueExW, which Mono does not have.
            Assert.Single(options.Errors);
        }

        [Fact]
        public void AnEncryptedArchiveOpensOnlyForTheUserAndKeyItWasWrittenFor()
        {
            string plain = Path.Combine(store, "a.zip"), sealedPath = Path.Combine(store, "a.enc"), opened = Path.Combine(store, "a.out");
            File.WriteAllText(plain, "profile state");
            byte[] key = new byte[32];
            new Random(1).NextBytes(key);

            FileCopier.EncryptFile(plain, sealedPath, key, Guid.NewGuid(), host, "k1");

            Assert.Throws<CryptographicException>(() => FileCopier.DecryptFile(sealedPath, opened, key, host, "k2"));
            FileCopier.DecryptFile(sealedPath, opened, key, host, "k1");
            Assert.Equal("profile state", File.ReadAllText(opened));
        }
    }
}
