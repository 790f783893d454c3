/*
 * Runs two PowerShell scripts embedded as manifest resources of this assembly, one for setup and
 * one for teardown, each in a fresh PowerShell instance. Each method logs a start entry, reads the
 * whole script as text, invokes it and logs the outcome. Exceptions are caught and logged as
 * errors, so none leave either method.
 */
using System.Management.Automation;
using System.IO;
using System;
using System.Diagnostics;
namespace NorreVik
{
    internal class PowerShellScriptRunner
    {
        public PowerShellScriptRunner()
        {
        }

        internal void RunSetupScript()
        {
            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(9106), EventLogEntryType.Information, 173);
            try
            {
                // GetManifestResourceStream returns null for an unknown resource name. The
                // StreamReader constructor then throws, and the catch logs it as an error.
                using (Stream stream = GetType().Assembly.GetManifestResourceStream(ResourceStringTable.GetString(9055)))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string script = reader.ReadToEnd();
                    using (PowerShell shell = PowerShell.Create())
                    {
                        shell.AddScript(script);
                        // The pipeline output is discarded, and only the error stream decides the
                        // outcome. Non-terminating errors set HadErrors without throwing, while
                        // terminating errors throw into the catch.
                        shell.Invoke();
                        if (shell.HadErrors)
                        {
                            // Each error record gets its own warning entry.
                            foreach (ErrorRecord error in shell.Streams.Error)
                            {
                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(8985) + error.ToString(), EventLogEntryType.Warning, 308);
                            }
                        }
                        else
                        {
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(8942), EventLogEntryType.Information, 276);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(8877) + ex.Message, EventLogEntryType.Error, 309);
            }
        }

        internal void RunTeardownScript()
        {
            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(8768), EventLogEntryType.Information, 310);
            try
            {
                using (Stream stream = GetType().Assembly.GetManifestResourceStream(ResourceStringTable.GetString(8722)))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string script = reader.ReadToEnd();
                    using (PowerShell shell = PowerShell.Create())
                    {
                        shell.AddScript(script);
                        shell.Invoke();
                        // Unlike setup, teardown does not log its errors. When HadErrors is set,
                        // the method ends after the start entry with no further log.
                        if (!shell.HadErrors)
                        {
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(9681), EventLogEntryType.Information, 311);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(9621) + ex.Message, EventLogEntryType.Error, 230);
            }
        }
    }
}
