using System.Diagnostics;

namespace NorreVik
{
    /// <summary>
    /// Handles the prefixed words of the storage command file (ApplyConfigFromStorage): kind names
    /// the prefix that matched and command is the whole word.
    /// </summary>
    internal static class Calculator2
    {
        /// <summary>
        /// No kind is applied: the word is logged and left unapplied. It
        /// returns normally, so the command file is still deleted afterwards.
        /// </summary>
        internal static void Apply(string kind, string command)
        {
            NorreVik.MainLog.WriteEntryWithId("Command file: the prefixed command " + kind + " is not handled; ignored: " + command, EventLogEntryType.Warning, 4025);
        }
    }
}
