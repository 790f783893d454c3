using System;
using System.IO;
using System.Text;
using System.Xml;
using NorreVik;
using ValnoTix.Storage;
using ValnoTix.Storage.Security;
using ValnoTix.Tests.Storage;
using Xunit;

namespace ValnoTix.Tests.Agent
{
    /// <summary>
    /// The storage command file (ApplyConfigFromStorage, run by the poll timer) and the report
    /// writers its command words start, against a local folder or Azurite.
    /// </summary>
    public class CommandFileReportTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string oldTag = Settings2.Tag;
        private readonly string oldSettings = PathConfiguration.SettingsPath, oldState = PathConfiguration.StatePath, oldWork = PathConfiguration.WorkingDirectory;
        private readonly bool oldAutoStart = Settings2.IsAutoStart, oldCompact = Settings2.IsCompactMode;

        public CommandFileReportTests()
        {
            Directory.CreateDirectory(folder);
            UseRoot(folder);
        }

        public void Dispose()
        {
            Settings2.Tag = oldTag;
            PathConfiguration.SettingsPath = oldSettings;
            PathConfiguration.StatePath = oldState;
            PathConfiguration.WorkingDirectory = oldWork;
            Settings2.IsAutoStart = oldAutoStart;
            Settings2.IsCompactMode = oldCompact;
            Directory.Delete(folder, true);
        }

        private static string S(int id)
        {
            return ResourceStringTable.GetString(id);
        }

        /// <summary>The machine's three storage paths, built under the storage root as the agent's start builds them.</summary>
        private static void UseRoot(string tag)
        {
            Settings2.Tag = tag;
            PathConfiguration.SettingsPath = StoragePath.Combine(tag, new[] { S(7681), Environment.MachineName, S(507) });
            PathConfiguration.StatePath = StoragePath.Combine(tag, new[] { S(7681), Environment.MachineName, S(494) });
            PathConfiguration.WorkingDirectory = StoragePath.Combine(tag, new[] { S(7681), Environment.MachineName, S(450) });
        }

        [Fact]
        public void AzureSettingsWhoseGroupsContainerRefusesTheTokenAreLogged()
        {
            long log = AgentLog.Enable();
            LoadAzureSettings(Azurite.NewContainer(), "sv=0");
            // The probe runs on its own thread.
            for (int i = 0; i < 100 && !AgentLog.Read(log).Contains(ServiceFileManager.ConfigFilePath + ": azure-auth-"); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Contains(ServiceFileManager.ConfigFilePath + ": azure-auth-", AgentLog.Read(log));
        }

        /// <summary>
        /// The agent's settings file with Azure storage settings in SAS mode, the machine groups
        /// container and its token among them, loaded as the start loads it; the shipped file is put
        /// back.
        /// </summary>
        private static void LoadAzureSettings(string container, string sas)
        {
            string shipped = File.ReadAllText(ServiceFileManager.ConfigFilePath);
            string launcher = global::NorreVik.NorreVik.LauncherPath;
            try
            {
                var document = new XmlDocument();
                document.LoadXml(shipped);
                document.DocumentElement.AppendChild(document.CreateElement("AzureConfig")).InnerText = PayloadCipher.Encrypt(AzureConfigBlob.Pack(new AzureConfigBlob.AzureSettings
                {
                    Mode = AzureConfigBlob.AuthMode.Sas, StorageAccount = Azurite.Account,
                    MachineGroupsContainer = container, PublishingContainer = "publishing", ContentContainer = "content", InventoryContainer = "inventory",
                    MachineGroupsSas = sas, PublishingSas = "sv=0", ContentSas = "sv=0", InventorySas = "sv=0"
                }));
                document.Save(ServiceFileManager.ConfigFilePath);
                AzureStorageConfig.BlobEndpointFormat = Azurite.EndpointFormat;
                ServiceBootstrap2.LoadStartupConfiguration();
            }
            finally
            {
                File.WriteAllText(ServiceFileManager.ConfigFilePath, shipped);
                global::NorreVik.NorreVik.LauncherPath = launcher;
            }
        }

        private static void Write(string path, string xml)
        {
            using (var writer = new StreamWriter(StorageProvider.ForPath(path).OpenWrite(path)))
                writer.Write(xml);
        }

        private static void RunCommand(string payload)
        {
            Write(PathConfiguration.SettingsPath, "<" + S(76972) + "><" + S(76971) + ">" + payload + "</" + S(76971) + "></" + S(76972) + ">");
            new global::NorreVik.NorreVik().ApplyConfigFromStorage();
        }

        private static XmlDocument State()
        {
            var document = new XmlDocument();
            using (Stream stream = StorageProvider.ForPath(PathConfiguration.StatePath).OpenRead(PathConfiguration.StatePath))
                document.Load(stream);
            return document;
        }

        [Fact]
        public void VersionCommandOnALocalFolderStampsTheStateFileTouchesTheWorkFolderAndDeletesTheFile()
        {
            RunCommand(PayloadCipher.Encrypt(S(77541)));

            XmlNode inventory = State().SelectSingleNode("/" + S(93212) + "/Inventory");
            Assert.NotNull(inventory.SelectSingleNode("LastAgentRunTime"));
            Assert.NotNull(inventory.SelectSingleNode(S(200038) + "/" + S(200028)));
            Assert.False(File.Exists(PathConfiguration.SettingsPath));
            Assert.True(File.Exists(PathConfiguration.WorkingDirectory));
        }

        [Fact]
        public void InventoryCommandReplacesTheInventorySectionAndStopsAtPowerShell()
        {
            Write(PathConfiguration.StatePath, "<" + S(93212) + "><UserLog/><Inventory>earlier</Inventory></" + S(93212) + ">");

            RunCommand(PayloadCipher.Encrypt(S(77823)));

            // The old section goes; the agent-version query (PowerShell) fails under Mono, and the
            // placeholder kind names none of the scans, so no new section is written.
            Assert.Null(State().SelectSingleNode("//Inventory"));
            Assert.False(InventoryService.HasRun);

            // A kind with nothing found still reports that, as an item of its own type.
            InventoryService.CollectInventory(S(176178));
            XmlNode item = State().SelectSingleNode("/" + S(93212) + "/Inventory/InventoryItem");
            Assert.Equal(S(176178), item.SelectSingleNode("Typeis").InnerText);
            Assert.Equal(Environment.MachineName, item.SelectSingleNode("Machine").InnerText);
        }

        [Fact]
        public void SessionExportCommandOnAzureReplacesTheUserLog()
        {
            string container = Azurite.NewContainer();
            LoadAzureSettings(container, Azurite.ContainerSas(container));
            UseRoot("azure://" + Azurite.Account + "/" + container);
            Write(PathConfiguration.StatePath, "<" + S(93212) + "><UserLog><USERLOG>earlier</USERLOG></UserLog></" + S(93212) + ">");

            RunCommand(PayloadCipher.Encrypt(S(77606)));

            // The stand-in session list holds this process's session only, and users are written
            // only for more than two sessions.
            XmlDocument state = State();
            Assert.NotNull(state.SelectSingleNode("//UserLog"));
            Assert.Null(state.SelectSingleNode("//USERLOG"));
            Assert.False(StorageProvider.ForPath(PathConfiguration.SettingsPath).FileExists(PathConfiguration.SettingsPath));
        }

        [Fact]
        public void RestartTimerPushesTheSessionStateIntoTheMachinesStateFile()
        {
            Write(PathConfiguration.StatePath, "<" + S(93212) + "><UserLog><USERLOG>earlier</USERLOG></UserLog></" + S(93212) + ">");
            bool console = global::NorreVik.NorreVik.IsConsoleMode;
            global::NorreVik.NorreVik.IsConsoleMode = true;
            try
            {
                new global::NorreVik.NorreVik().OnRestartTimerElapsed(null, null);
                // The timer's work runs on its own thread and saves the file when done.
                for (int i = 0; i < 100 && File.ReadAllText(PathConfiguration.StatePath).Contains("earlier"); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Null(State().SelectSingleNode("//USERLOG"));
            }
            finally
            {
                global::NorreVik.NorreVik.IsConsoleMode = console;
            }
        }

        [Fact]
        public void ShellAppsCommandDropsTheEarlierEntryAndStopsAtPowerShell()
        {
            Write(PathConfiguration.StatePath, "<" + S(93212) + "><" + S(67615) + ">earlier</" + S(67615) + "></" + S(93212) + ">");

            RunCommand(PayloadCipher.Encrypt(S(77523)));

            Assert.Null(State().SelectSingleNode("//" + S(67615)));
            Assert.False(ConfigUpdater.IsRunning);
        }

        [Fact]
        public void EventCommandDropsTheEarlierSectionAndStopsAtTheEventLogReader()
        {
            Settings2.IsAutoStart = Settings2.IsCompactMode = true;
            Write(PathConfiguration.StatePath, "<" + S(93212) + "><" + S(77398) + "><LastExportTime>2026-01-01T00:00:00</LastExportTime></" + S(77398) + "></" + S(93212) + ">");

            RunCommand(PayloadCipher.Encrypt(S(77425)));

            // EventLogExporter cannot be compiled under Mono (no EventLogNotFoundException), so no
            // new section and no central events file are written.
            Assert.Null(State().SelectSingleNode("//" + S(77398)));
            Assert.False(EventReportExporter.IsRunning);
            Assert.False(File.Exists(PathConfiguration.SettingsPath));
        }

        [Fact]
        public void UnreadableOrUnknownCommandsRunNothingAndOnlyAFileWithoutItsRootStays()
        {
            foreach (string payload in new[] { "not a payload", PayloadCipher.Encrypt(S(70423) + "x") })
            {
                RunCommand(payload);
                Assert.False(File.Exists(PathConfiguration.SettingsPath));
                Assert.False(File.Exists(PathConfiguration.StatePath));
            }

            Write(PathConfiguration.SettingsPath, "<other/>");
            new global::NorreVik.NorreVik().ApplyConfigFromStorage();
            Assert.True(File.Exists(PathConfiguration.SettingsPath));
            Assert.False(global::NorreVik.NorreVik.IsProcessingFiles);
        }
    }
}
