using System;
using System.Diagnostics;
using System.IO;

namespace MiviTo
{
    internal static class Logger
    {
        internal const string AppName = "ValnoTix Agent";
        internal const string LogName = "LogonHandler";

        private static bool? sourceExists;
        private static readonly object syncRoot = new object();
        private static EventLog eventLog;

        private static string logFilePath;
        internal static string LogFilePath
        {
            get
            {
                return logFilePath;
            }

            private set
            {
                logFilePath = value;
            }
        }

        internal static void Initialize(string path)
        {
            // The path is taken as given; an empty or null path turns off file logging in Write.
            LogFilePath = path;

            try
            {
                eventLog = new EventLog
                {
                    Log = "Application",
                    Source = AppName + " " + LogName
                };
            }
            catch
            {
                eventLog = null;
            }
        }

        internal static void Write(string message, EventLogEntryType type, int eventId)
        {
            // Event IDs outside 0..65535 are mapped to 0, since an event log entry ID must fit in
            // an unsigned 16-bit value.
            if (eventId < 0 || eventId > ushort.MaxValue)
            {
                eventId = 0;
            }

            try
            {
                // The file line is written before any event-log check, so file logging works even
                // when the event source is missing or the EventLog could not be created.
                if (!string.IsNullOrEmpty(LogFilePath))
                    File.AppendAllLines(LogFilePath, new[] { DateTime.Now.ToString() + ":\t" + message });
            }
            catch { }

            if (eventLog == null)
                return;

            if (!CanWriteEvents())
                return;

            try
            {
                eventLog.WriteEntry(message, type, eventId);
            }
            catch { }
        }

        /// <summary>
        /// The source lookup runs once and its result is cached in sourceExists; the second null
        /// check inside the lock stops two threads from both doing the lookup.
        /// </summary>
        private static bool CanWriteEvents()
        {
            if (sourceExists != null)
                return (bool)sourceExists;

            lock (syncRoot)
            {
                if (sourceExists != null)
                    return (bool)sourceExists;

                bool exists = false;

                try
                {
                    exists = EventLog.SourceExists(AppName + " " + LogName);
                }
                catch
                {
                    exists = false;
                }

                // When the source is missing, a single note goes to the file, and events are then
                // skipped for the rest of the process.
                if (!exists)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(LogFilePath))
                            File.AppendAllLines(LogFilePath, new[] { DateTime.Now.ToString() + ":\t" + "Logon Handler did not write event." });
                    }
                    catch { }
                }

                sourceExists = exists;
                return exists;
            }
        }

    }
}
