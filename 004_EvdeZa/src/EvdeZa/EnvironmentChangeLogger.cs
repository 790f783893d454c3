/*
 * Writes a user-scope environment variable through EnvironmentVariableStore.SetVariable and
 * records the outcome in the event log, returning true only when the registry value was written.
 */
using System;
using NorreVik;

namespace EvdeZa
{
    internal static class EnvironmentChangeLogger
    {
        internal static bool ApplyVariable(string name, string value, bool append)
        {
            try
            {
                var state = EnvironmentVariableStore.SetVariable(EnvironmentScope.User, name, value, append);
                // IsWritten is false both for a blank name and for a value equal to the stored
                // one; the message comes from resource string 9803, formatted with the name and
                // the append flag.
                if (!state.IsWritten)
                {
                    EventlogWriter.WriteEventLog(
                        string.Format(ResourceStringTable.LookupString(9803), name, append),
                        System.Diagnostics.EventLogEntryType.Information);
                    return false;
                }

                // For example, CollapsedCount 1 gives " (1 duplicate collapsed)", 3 gives " (3
                // duplicates collapsed)", and 0 adds nothing.
                var duplicates = state.CollapsedCount > 0 ? string.Format(" ({0} duplicate{1} collapsed)", state.CollapsedCount, state.CollapsedCount == 1 ? "" : "s") : "";
                EventlogWriter.WriteEventLog(
                    $@"Applied {name} (machine={state.Value}, user={append}){duplicates}",
                    System.Diagnostics.EventLogEntryType.Information);
                return true;
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog("Failed applying " + name + ": " + ex.Message,
                    System.Diagnostics.EventLogEntryType.Error);
                // The failure is logged and then rethrown, so callers still see the exception.
                throw;
            }
        }
    }
}
