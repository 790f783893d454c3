using System.Diagnostics;

namespace EvdeZa
{
    /// <summary>
    /// Writes the program's entries to the Application log, where the window's "Open event log"
    /// button looks. Callers log from inside catch blocks, so a failed write is dropped silently.
    /// </summary>
    internal static class EventlogWriter
    {
        internal const string SourceName = "ValnoTix Workspace Refresh";

        internal static void WriteEventLog(string message, EventLogEntryType type, int eventId = 0)
        {
            try
            {
                // WriteEntry registers the source in the Application log the first time, where
                // the rights allow it.
                EventLog.WriteEntry(SourceName, message, type, eventId);
            }
            catch
            {
            }
        }
    }
}
