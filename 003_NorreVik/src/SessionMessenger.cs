/*
 * Runs queued AppX removal jobs from an encrypted job file in each matching user's interactive
 * session. ProcessQueue reads the file line by line, decrypts each line into a job and finds the
 * local terminal-services sessions whose account matches the job's user. For each match,
 * SendToSession takes that session's user token and runs ScriptRunner.Execute under it, which
 * issues PowerShell AppX cmdlets. The static IsRunning flag makes overlapping calls return at
 * once, and the job file is deleted once its lines have been handled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Management.Automation;
using Microsoft.Win32.SafeHandles;
using Cassia;

namespace NorreVik
{
    internal class SessionMessenger
    {
        /// <summary>
        /// Guard flag shared by all callers: set at the start of a run and cleared at its end, so a
        /// second call made during a run only logs and exits.
        /// </summary>
        internal static bool IsRunning = false;

        internal static void ProcessQueue()
        {
            if (IsRunning == false)
            {
                IsRunning = true;
                NorreVik.MainLog.WriteEntryWithId("Checking for process jobs..", EventLogEntryType.Information, 749);

                // The outer catch covers failures reading or deleting the job file; per-line
                // failures are caught inside the loop.
                try
                {
                    string app_paths = @"C:\ProgramData\ValnoTix\Installations\removeappx.temp";
                    if (File.Exists(app_paths))
                    {
                        // Each line is a separate encrypted job with its own try, so a bad line is
                        // logged and the loop moves on to the next one.
                        foreach (string line in File.ReadLines(app_paths))
                        try
                        {
                            string removeappx_lines = LicenseChecker.DecryptPayload(line);
                            if (removeappx_lines != null)
                            {
                                string mode = removeappx_lines.ToString().Split('|')[0];
                                string scope = removeappx_lines.ToString().Split('|')[1];
                                string target = removeappx_lines.ToString().Split('|')[2];
                                string userName = removeappx_lines.ToString().Split('|')[3];
                                NorreVik.ClientLog.WriteEntryWithId("RemoveAppX: " + mode + " | Scope: " + scope + " | UserName: " + userName + " | Target: " + target, EventLogEntryType.Information, 750);
                                bool success = false;

                                // Sessions are enumerated on the local server only; the server is
                                // disposed in the finally even if enumeration throws.
                                ITerminalServicesManager manager = new TerminalServicesManager();
                                ITerminalServer server = manager.GetLocalServer();

                                try
                                {
                                    server.Open();

                                    if (server.GetSessions().Count > 0)
                                    {
                                        foreach (ITerminalServicesSession session in server.GetSessions())
                                        {
                                            if (session.UserAccount != null)
                                            {
                                                // The account text is compared case-insensitively,
                                                // and every matching session gets its own
                                                // SendToSession call, so a user with two sessions
                                                // has the job run twice.
                                                if (session.UserAccount.ToString().Equals(userName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    success = true;
                                                    SendToSession(mode, scope, target, userName, session.SessionId);
                                                }
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    server?.Dispose();
                                }
                                // success stays false when no session belonged to the user, which
                                // is reported as a warning rather than an error.
                                if (success == false)
                                {
                                    NorreVik.MainLog.WriteEntryWithId("RemoveAppX succeeded: " + userName + " not found on this machine.", EventLogEntryType.Warning, 1105);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            NorreVik.ClientLog.WriteEntryWithId("Error executing remove job: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning, 1106);
                        }
                        // Deletion follows the loop, so the whole queue is consumed after one
                        // pass, including lines that failed. If reading throws, control jumps to
                        // the outer catch and the file is kept.
                        File.Delete(app_paths);
                    }
                    else 
                        NorreVik.ClientLog.WriteEntryWithId("Failed to remove jobstorage! An error occurred during the operation!", EventLogEntryType.Warning, 1102);
                }
                catch (Exception _ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId("Error executing the RemoveAppX function: " + _ex.Message, System.Diagnostics.EventLogEntryType.Warning, 1103);
                }
                NorreVik.MainLog.WriteEntryWithId("Finished checking for process jobs..", EventLogEntryType.Information, 753);
                IsRunning = false;
            }
            else
            {
                NorreVik.ClientLog.WriteEntryWithId("RemoveAppX Function already running. Canceling this run..", EventLogEntryType.Warning, 1100);
            }
        }
    
        /// <summary>
        /// Note that scope is passed into ScriptRunner.Script, which Execute compares against fixed
        /// scope strings.
        /// </summary>
        internal static void SendToSession(string mode, string scope, string target, string account, int sessionId)
        {
            ScriptRunner runner = new ScriptRunner();
            runner.Mode = mode;
            runner.Target = target;
            runner.Script = scope;
            try
            {
                SafeAccessTokenHandle token = new SafeAccessTokenHandle(IntPtr.Zero);
                // The token belongs to the user of the given session; RunImpersonated then runs
                // Execute with that user's identity, so the PowerShell cmdlets and the names
                // written to the log reflect that user.
                token = Uimp.TokenAccessor.GetUserToken(sessionId);
                WindowsIdentity.RunImpersonated(token, new Action(runner.Execute));
                token.Close();
                token.Dispose();
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId("Error executing RemoveAppX for " + account + " on " + runner.Target
                    + " Error that returned during process: " + ex.Message, EventLogEntryType.Error, 1107);
            }
        }

        /// <summary>
        /// Carries one job's fields so Execute can be passed as a parameterless Action to
        /// RunImpersonated.
        /// </summary>
        private sealed class ScriptRunner
        {
            public string Mode;
            public string Target;
            public string Script;

            internal void Execute()
            {
                // Mode is matched exactly; only "True" and "All" do anything, and any other value
                // makes Execute a no-op.
                if (Mode == "True")
                {
                    string packageName = Target.Split('\\')[0];
                    string userName = Target.Split('\\')[1];

                    using (PowerShell ps = PowerShell.Create())
                    {
                        try
                        {
                            // The scope strings must match exactly. If Script matches neither, no
                            // command runs, HadErrors stays false, and the success entry is still
                            // written.
                            if (Script == "Per User and not per Device")
                            {
                                // Get-AppxPackage filtered by name and user is piped into
                                // Remove-AppxPackage, so only packages found for that user are
                                // removed.
                                ps.AddCommand("Get-AppxPackage").AddParameter("Name", packageName).AddParameter("User", userName).AddCommand("Remove-AppxPackage");
                                ps.Invoke();
                                ps.Commands.Clear();
                            }
                            if (Script == "Per Device")
                            {
                                ps.AddCommand("Remove-AppxPackage").AddParameter("Package", packageName);
                                ps.Invoke();
                                ps.Commands.Clear();
                            }
                            // Errors reported by the cmdlets do not throw; they surface through
                            // HadErrors and the error stream, one log entry per error record.
                            if (ps.HadErrors)
                            {
                                foreach (var err in ps.Streams.Error)
                                {

                                    NorreVik.SessionLog.WriteEntryWithId("Error removing appx " + Target + " via: " + WindowsIdentity.GetCurrent().Name + " Error: " + err, EventLogEntryType.Warning, 1247);
                                }
                            }
                            else { NorreVik.SessionLog.WriteEntryWithId("Removed Appx: " + Target + " via: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, 756); }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.SessionLog.WriteEntryWithId("Failed removing appx " + Target + " via: " + WindowsIdentity.GetCurrent().Name + " Error: " + ex.Message, EventLogEntryType.Warning, 1248);
                        }
                    }
                }
                if (Mode == "All")
                {
                    using (PowerShell ps = PowerShell.Create())
                    {
                        try
                        {
                            // In this mode Target is used whole as the provisioned package name,
                            // not split, and the output is piped to Out-Null; results are logged
                            // to ClientLog instead of SessionLog.
                            ps.AddCommand("Remove-AppxProvisionedPackage").AddParameter("Online").AddParameter("PackageName", Target).AddCommand("Out-Null");
                            ps.Invoke();
                            ps.Commands.Clear();
                            if (ps.HadErrors)
                            {
                                foreach (var err in ps.Streams.Error)
                                {

                                    NorreVik.ClientLog.WriteEntryWithId("Error removing provisioned appx " + Target + " via: " + WindowsIdentity.GetCurrent().Name + " Error: " + err, EventLogEntryType.Warning, 1249);
                                }
                            }
                            else { NorreVik.ClientLog.WriteEntryWithId("All users removed Appx: " + Target + " via: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, 756); }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.ClientLog.WriteEntryWithId("Failed removing provisioned appx " + Target + " via: " + WindowsIdentity.GetCurrent().Name + " Error: " + ex.Message, EventLogEntryType.Warning, 1250);
                        }
                    }
                }
            }
        }
    }
   
    /// <summary>
    /// Holds a host, domain and user name as three settable string properties over plain backing
    /// fields.
    /// </summary>
    internal class SessionRequest
    {
        private string host;
        private string domain;
        private string user;
        internal string Host
        {
            get { return this.host; }
            set { this.host = value; }
        }
        internal string Domain
        {
            get { return this.domain; }
            set { this.domain = value; }
        }
        internal string User
        {
            get { return this.user; }
            set { this.user = value; }
        }
    }
}
