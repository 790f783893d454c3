using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using NorreVik;
using Xunit;

namespace ValnoTix.Tests.Agent
{
    /// <summary>
    /// The agent's start as Main runs it in console mode, and the licence check in front of its
    /// work: no licence is found, so the start keeps retrying and commands and logons are refused.
    /// </summary>
    public class LicenceGateTests
    {
        private sealed class Service : global::NorreVik.NorreVik
        {
            internal void Start() => OnStart(new[] { "-console" });

            internal void Stop() => OnStop();

            internal void Command(int command) => OnCustomCommand(command);
        }

        [Fact]
        public void StartServesBothPipesAndRetriesBehindTheRefusedLicenceUntilStopped()
        {
            long log = AgentLog.Enable();
            bool console = global::NorreVik.NorreVik.IsConsoleMode;
            global::NorreVik.NorreVik.IsConsoleMode = true;
            var service = new Service();
            try
            {
                service.Start();

                Assert.True(Directory.Exists(ServiceFileManager.DataDirectory));
                Assert.True(Directory.Exists(ServiceFileManager.TempDirectory));
                Assert.Equal(File.ReadAllText(ServiceFileManager.ConfigFilePath), ReadPipe(ResourceStringTable.GetString(12479)));
                string shared = File.Exists(ServiceFileManager.SharedFilePath) ? File.ReadAllText(ServiceFileManager.SharedFilePath) : "";
                Assert.Equal(shared, ReadPipe(ResourceStringTable.GetString(12524)));

                string refusal = ResourceStringTable.GetString(18567) + bool.FalseString;
                for (int i = 0; i < 100 && CountOf(AgentLog.Read(log), refusal) < 2; i++)
                    Thread.Sleep(100);
                Assert.True(CountOf(AgentLog.Read(log), refusal) >= 2);
                Assert.True(global::NorreVik.NorreVik.HandleSessionEvents);
            }
            finally
            {
                service.Stop();
                global::NorreVik.NorreVik.IsConsoleMode = console;
            }
            Assert.Contains(ResourceStringTable.GetString(53012), AgentLog.Read(log));
            // The stop ends the uploads for good; the other tests run them again.
            typeof(DocumentSync).GetField("BackupUploadStopRequested", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void CommandsWorkersAndLogonsAreRefused()
        {
            long log = AgentLog.Enable();
            bool console = global::NorreVik.NorreVik.IsConsoleMode;
            global::NorreVik.NorreVik.IsConsoleMode = true;
            try
            {
                var service = new Service();
                service.Command(ConstantTable.e(92));
                Assert.False(ServiceBootstrap.SkipPowerShell);
                Assert.Contains(ResourceStringTable.GetString(83815), AgentLog.Read(log));

                service.StartWorkers(false, true, false);
                Assert.Contains(ResourceStringTable.GetString(115670), AgentLog.Read(log));

                int sessionId = Process.GetCurrentProcess().SessionId;
                var logon = (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                    BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SessionChangeReason.SessionLogon, sessionId }, null);
                service.HandleSessionLogon(logon);
                Assert.DoesNotContain(sessionId, global::NorreVik.NorreVik.ActiveSessionIds);
                Assert.Contains(ResourceStringTable.GetString(75726), AgentLog.Read(log));
            }
            finally
            {
                global::NorreVik.NorreVik.IsConsoleMode = console;
            }
        }

        private static string ReadPipe(string name)
        {
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.In))
            {
                client.Connect(5000);
                using (var reader = new StreamReader(client))
                    return reader.ReadToEnd();
            }
        }

        private static int CountOf(string text, string part)
        {
            int count = 0;
            for (int at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + 1, StringComparison.Ordinal))
                count++;
            return count;
        }
    }

    /// <summary>
    /// The agent's text log, switched on through its FileLogging registry value, so that tests can
    /// see what the agent logged.
    /// </summary>
    internal static class AgentLog
    {
        /// <summary>Switches the log on and returns where the entries from now on begin.</summary>
        internal static long Enable()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IxteVo\ValnoTix"))
                key.SetValue("FileLogging", 1, RegistryValueKind.DWord);
            AgentLogger.ReadFileLoggingSetting();
            return File.Exists(AgentLogger.LogFilePath) ? new FileInfo(AgentLogger.LogFilePath).Length : 0;
        }

        internal static string Read(long from)
        {
            // Nothing is logged yet where the agent has not made its folder.
            if (!File.Exists(AgentLogger.LogFilePath))
                return "";
            using (var stream = new FileStream(AgentLogger.LogFilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(Math.Min(from, stream.Length), SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }
    }
}
