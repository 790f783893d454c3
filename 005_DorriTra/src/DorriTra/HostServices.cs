using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace DorriTra
{
    internal static class HostServices
    {
        private const int AnyProcess = -1;
        private static readonly EventLogWriter log = new EventLogWriter("ValnoTix Agent Wrapper");

        internal static EventLogWriter Log
        {
            get { return log; }
        }

        /// <summary>
        /// The agent writes the whole document to every client that connects on the pipe and then
        /// closes it. No server within the timeout, or a read error, gives null.
        /// </summary>
        internal static string QueryAgent(string pipeName, int timeout)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
                {
                    client.Connect(timeout);
                    using (StreamReader reader = new StreamReader(client))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The wrapper's window holds the foreground; the started application may take it over.
        /// Where the call is not available the launch goes on without it.
        /// </summary>
        internal static void PrepareLaunch()
        {
            try
            {
                AllowSetForegroundWindow(AnyProcess);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The refresh marker requested for the user stays until the agent has finished its package
        /// work for that user.
        /// </summary>
        internal static bool IsPackageOperationPending(string user)
        {
            return File.Exists(StringLookup.Get(19556) + user);
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);
    }

    internal sealed class EventLogWriter
    {
        private readonly string sourceName;

        internal EventLogWriter(string sourceName)
        {
            this.sourceName = sourceName;
        }

        /// <summary>
        /// Event IDs outside 0..65535 are mapped to 0. An entry that cannot be written, for example
        /// when the source is not registered, is dropped.
        /// </summary>
        internal void LogInternal(string message, EventLogEntryType type, int eventId)
        {
            if (eventId < 0 || eventId > ushort.MaxValue)
            {
                eventId = 0;
            }

            try
            {
                EventLog.WriteEntry(sourceName, message, type, eventId);
            }
            catch
            {
            }
        }
    }
}
