/*
 * Answers whether a file, whose path comes from the string table, exists and its whole text
 * contains a marker string. Any error while checking or reading it is logged as a warning and
 * gives false.
 */
using System.Diagnostics;
using System.IO;
using System;
namespace NorreVik
{
    internal static class ConfigFlagReader
    {
        internal static bool IsMarkerPresent()
        {
            bool found = false;
            try
            {
                // The path is looked up a second time for the open. If the file disappears between
                // the check and the open, the open throws and the catch returns false.
                if (File.Exists(ResourceStringTable.GetString(8229)))
                {
                    using (StreamReader reader = new StreamReader(ResourceStringTable.GetString(8229)))
                    {
                        if (reader.ReadToEnd().Contains(ResourceStringTable.GetString(9190)))
                        {
                            found = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(9174) + ex.Message, EventLogEntryType.Warning, 307);
            }

            return found;
        }
    }
}
