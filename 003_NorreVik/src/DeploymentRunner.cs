using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using Newtonsoft.Json;
using NorreVik.Uimp;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Windows.Management.Deployment;



namespace NorreVik
{
    static class DeploymentRunner
    {
        /// <summary>
        /// Runs every step of every record for one session; one failing step is logged and does not
        /// stop the rest.
        /// </summary>
        internal static void RunEntries(List<SessionRecord> records, int sessionid, string model)
        {
            // Gives the new session a short time before any process is started in it.
            System.Threading.Thread.Sleep(800);
            if (records.Count > 0)
            {
                foreach (SessionRecord record in records)
                {
                    try
                    {
                        if (record.EventLogHelper != null && record.EventLogHelper.Count > 0)
                        {
                            foreach (DeploymentStep step in record.EventLogHelper)
                            {
                                try
                                {
                                    // Spaces the launches of consecutive steps.
                                    System.Threading.Thread.Sleep(250);
                                    ExecuteEntry(step, record, sessionid, model);
                                }
                                catch (Exception ex)
                                {
                                    NorreVik.MainLog.WriteEntryWithId("Error for : " + (step != null ? step.FilePath : null) + " : " + ex.Message, EventLogEntryType.Error, 135);
                                }
                            }

                        }
                    }
                    catch (Exception ex) { NorreVik.MainLog.WriteEntryWithId("Error for : " + (record != null ? record.Source : null) + " : " + ex.Message, EventLogEntryType.Error, 136); }
                }
                // Written once after all records, only when the list is not empty.
                NorreVik.MainLog.WriteEntryWithId("Model : " + model + " Session ID :" + sessionid.ToString(), EventLogEntryType.Information, 137);
            }
        }


        /// <summary>
        /// Handles two kinds of record, chosen by Title: direct installer or program launches, and
        /// store packages looked up by the name in Notes.
        /// </summary>
        internal static void ExecuteEntry(DeploymentStep step, SessionRecord record, int sessionid, string model)
        {
            string processimg = null;
            string Arguments = null;
            if (record.Title == "msiexec.exe")
            {
                string serverAddress = Settings2.ServerAddress;

                // Any server address pointing at the all-users profile is replaced by the
                // ProgramData variable, which is kept unexpanded here.
                if (serverAddress.ToLower().Contains("allusersprofile%"))
                {
                    serverAddress =  @"%ProgramData%";
                }
                if (step.FilePath.ToLower().Contains("%userprofile%"))
                {
                    string resolved = "";

                    var userFolders = new UserFolders();
                    // The folders must be read while impersonating the session's user; run as the
                    // service account, GetFolderPath would return the service's own Documents and
                    // Desktop.
                    SafeAccessTokenHandle safeAccessTokenHandle = Uimp.TokenAccessor.GetUserToken(sessionid);
                    WindowsIdentity.RunImpersonated(safeAccessTokenHandle, userFolders.LoadFolders);
                    // The token is released right after the impersonated call, so it is held no
                    // longer than LoadFolders runs.
                    safeAccessTokenHandle.Close();
                    safeAccessTokenHandle.Dispose();
                    string primaryFolder = userFolders.PrimaryFolder;
                    string secondaryFolder = userFolders.SecondaryFolder;


                    
                    if (step.FilePath.Contains(@"%USERPROFILE%"))
                    {
                        resolved = step.FilePath.Replace(@"%USERPROFILE%", primaryFolder + @"\");

                    }
                    // Each Replace starts again from the unchanged FilePath, so when several
                    // placeholders appear, only the result of the last matching check survives in
                    // resolved.
                    if (step.FilePath.Contains(@"%userprofile%"))
                    {
                        resolved = step.FilePath.Replace(@"%userprofile%", primaryFolder + @"\");
                    }
                    // Only this exact spaced spelling is matched; any other form of these
                    // variables is left in the path as written.
                    if (step.FilePath.Contains(@"%HOMEDRIVE% % HOMEPATH %"))
                    {
                        resolved = step.FilePath.Replace(@"%HOMEDRIVE% % HOMEPATH %", primaryFolder + @"\");
                    }
                    if (step.FilePath.Contains(@"%Public%"))
                    {
                        resolved = step.FilePath.Replace(@"%Public%", secondaryFolder + @"\");
                    }

                    if (step.FilePath.Contains(@"%PUBLIC%"))
                    {
                        resolved = step.FilePath.Replace(@"%PUBLIC%", secondaryFolder + @"\");
                    }
                    // If the path held "%userprofile%" in some other casing than the two spellings
                    // checked here, resolved stays empty and File.Exists below fails, so the step
                    // is logged as a warning and skipped.
                    processimg = resolved;
                }
                else
                {
                    bool unchanged = true;
                    if (step.FilePath.Contains(ResourceStringTable.GetString(62455)))
                    {
                        unchanged = false;
                        // Unlike the per-user branch, these replacements write back into
                        // step.FilePath, so the step object is changed for any later use of the
                        // same DeploymentStep.
                        step.FilePath = step.FilePath.Replace(ResourceStringTable.GetString(62455), serverAddress + @"\" + record.Mode + @"\" + record.Path + ResourceStringTable.GetString(62377));
                    }
                    if (step.FilePath.Contains(ResourceStringTable.GetString(62296)))
                    {
                        unchanged = false;
                        step.FilePath = step.FilePath.Replace(ResourceStringTable.GetString(62296), serverAddress + @"\" + record.Mode + @"\" + record.Path + ResourceStringTable.GetString(62276));
                    }
                    if (step.FilePath.Contains(ResourceStringTable.GetString(62240)))
                    {
                        unchanged = false;
                        step.FilePath = step.FilePath.Replace(ResourceStringTable.GetString(62240), serverAddress + @"\" + record.Mode + @"\" + record.Path + ResourceStringTable.GetString(62196));
                    }
                    if (step.FilePath.Contains(ResourceStringTable.GetString(62164)))
                    {
                        unchanged = false;
                        step.FilePath = step.FilePath.Replace(ResourceStringTable.GetString(62164), serverAddress + @"\" + record.Mode + @"\" + record.Path + ResourceStringTable.GetString(62123));
                    }
                    if (step.FilePath.Contains(ResourceStringTable.GetString(62022)))
                    {
                        unchanged = false;
                        step.FilePath = step.FilePath.Replace(ResourceStringTable.GetString(62022), serverAddress + @"\" + record.Mode + @"\" + record.Path + ResourceStringTable.GetString(62879));
                    }
                    // These checks set unchanged back to true even after a placeholder above
                    // matched, so a path that also contains one of these markers still gets the
                    // Mode and Path arguments added below.
                    if (step.FilePath.Contains(@"install.exe"))
                    {
                        unchanged = true;
                        step.IsFolderTarget = true;
                        // Every occurrence of "install.exe" is rewritten, including one inside a
                        // longer file name.
                        step.FilePath = step.FilePath.Replace(@"install.exe", @"with-admin\install.exe");
                    }
                    // This marker must be tested before the single-quoted one because its text
                    // also contains the shorter marker; both checks run, so the later assignment
                    // wins when both match.
                    if (step.FilePath.Contains(@"""""C_"""""))
                    {
                        unchanged = true;
                        step.IsFolderTarget = true;
                        step.FilePath = ResourceStringTable.GetString(62578);
                    }
                    if (step.FilePath.Contains(@"""C_"""))
                    {
                        unchanged = true;
                        step.IsFolderTarget = true;
                        step.FilePath = ResourceStringTable.GetString(62466);
                    }
                    if (step.FilePath.Contains(@"%CDRIVE%"))
                    {
                        unchanged = true;
                        step.IsFolderTarget = true;
                        step.FilePath = ResourceStringTable.GetString(63389);
                    }
                    processimg = step.FilePath;
                    if (step.Arguments != null && step.Arguments != "")
                    {
                        Arguments = step.Arguments;
                    }
                    // IsFolderTarget may already be true from earlier configuration, not only from
                    // the marker checks above.
                    if (unchanged && step.IsFolderTarget)
                    {
                        if (step.Arguments != null && step.Arguments != "")
                        {
                            // Mode and Path are appended after any configured arguments, so the
                            // configured ones always come first on the command line.
                            Arguments = step.Arguments + ResourceStringTable.GetString(63339) + record.Mode + ResourceStringTable.GetString(63325) + record.Path;
                        }
                        else
                        {
                            Arguments = ResourceStringTable.GetString(63327) + record.Mode + ResourceStringTable.GetString(63325) + record.Path;
                        }
                    }
                }
                // A missing file only produces a warning; no process is started and no exception
                // reaches RunEntries.
                if (System.IO.File.Exists(processimg))
                {
                    // A path that still holds the placeholder at this point is started through a
                    // separate host program with the path quoted, rather than launched directly.
                    if (processimg.ToLower().Contains("%userprofile%"))
                    {
                        try
                        {
                            string quoted = ResourceStringTable.GetString(63312) + processimg + ResourceStringTable.GetString(63312);
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(63299) + quoted + " Session " + model, EventLogEntryType.Information, 138);
                            if (Arguments != null && Arguments != "")
                            {
                                Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, ResourceStringTable.GetString(63251), ResourceStringTable.GetString(63243) + quoted + ResourceStringTable.GetString(63239) + Arguments + ResourceStringTable.GetString(63233), null, false);
                            }
                            else
                            {
                                Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, ResourceStringTable.GetString(63251), ResourceStringTable.GetString(63243) + quoted + ResourceStringTable.GetString(63233), null, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId("Could not start process :" + processimg + ResourceStringTable.GetString(63801) + ex.Message, EventLogEntryType.Error, 139);
                        }
                    }
                    else
                    {
                        string workingDirectory = "";
                        try
                        {
                            // GetDirectoryName throws on malformed paths; on failure workingDirectory
                            // stays empty and the process starts without a working directory.
                            workingDirectory = Path.GetDirectoryName(processimg);

                        }
                        catch
                        { }
                        try
                        {
                            NorreVik.MainLog.WriteEntryWithId("Trying Process win32 for " + processimg + " Session " + model, EventLogEntryType.Information, 138);

                            if (Arguments != null && Arguments != "")
                            {
                                if (workingDirectory != "")
                                {
                                    Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, processimg, Arguments, workingDirectory, true);
                                }
                                else
                                {
                                    Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, processimg, Arguments, null, true);
                                }
                            }
                            else if (workingDirectory != "")
                            {
                                Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, processimg, null, workingDirectory, true);
                            }
                            else
                            {
                                Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, processimg, null, null, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId("Could not start process :" + processimg + ResourceStringTable.GetString(63801) + ex.Message, EventLogEntryType.Error, 140);

                        }
                    }
                }
                else
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(52072) + processimg + ResourceStringTable.GetString(51984), EventLogEntryType.Warning, 141);
                }
            }
            if (record.Title == ResourceStringTable.GetString(51890))
            {
                bool app_present = true;
                string rootKey = null;
                if (step.FilePath.Contains(@"HKEY_LOCAL_MACHINE\"))
                {
                    // Only the first backslash-separated segment is kept, so for a registry-style
                    // path rootKey is the root key name.
                    rootKey = step.FilePath.Split('\\')[0];
                    app_present = false;
                }
                string familyName = "";
                // FindPackage with a full name returns null when the package is not installed for
                // any user, and then the step is only logged as a warning.
                Windows.ApplicationModel.Package package = new Windows.Management.Deployment.PackageManager().FindPackage(record.Notes);
                if (package != null)
                {
                    familyName = package.Id.FamilyName;
                }
                if (familyName != "")
                {
                    // app_present is false only for registry-style paths, which trigger a winget
                    // search rather than an install.
                    if (!app_present)
                    {
                        processimg = "winget.exe";
                        Arguments = "search --exact --accept-source-agreements --name \"" + familyName + "\" --id " + rootKey ;
                        try
                        {
                            NorreVik.MainLog.WriteEntryWithId("Trying Winget for " + processimg + ResourceStringTable.GetString(63239) + Arguments + " Session " + model, EventLogEntryType.Information, 138);
                            Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, processimg, Arguments, null, true);
                        }

                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId("Could not start process :" + processimg + ResourceStringTable.GetString(63801) + ex.Message, EventLogEntryType.Error, 143);
                        }
                    }
                    else if (!step.IsFolderTarget)
                    {
                        processimg = step.FilePath;
                        string workingDirectory = "";
                        try
                        {
                            workingDirectory = Path.GetDirectoryName(step.FilePath);
                        }
                        catch
                        { }
                        try
                        {
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(52072) + processimg + " Session " + model, EventLogEntryType.Information, 138);
                            if (step.Arguments != null && step.Arguments != "")
                            {
                                Arguments = step.Arguments;
                            }
                            if (workingDirectory != "")
                            {
                                Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, processimg, Arguments, workingDirectory, true);
                            }
                            else
                            {
                                Uimp.ProcessLauncher.CreateProcessAsUser(sessionid, processimg, Arguments, null, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId("Could not start process :" + processimg + ResourceStringTable.GetString(63801) + ex.Message, EventLogEntryType.Error, 144);
                        }
                    }
                    else
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(52072) + processimg + "Session ID : " + model, EventLogEntryType.Information, 138);
                        PowerShell powerShell = PowerShell.Create();
                        try
                        {
                            string version = null;
                            // The package name is escaped because it is embedded inside a
                            // double-quoted PowerShell string; without it a quote, dollar sign or
                            // backtick in the name would change the script.
                            powerShell.AddScript(@"Get-AppPackage -PackageTypeFilter Main -Name """ + EscapeForPowerShell(record.Source) + @""" | select ExtraProperty");
                            Collection<PSObject> psOutput = powerShell.Invoke();
                            // Clearing commands lets the same PowerShell instance run the install
                            // script next without re-running the query.
                            powerShell.Commands.Clear();
                            if (psOutput.Count > 0)
                            {
                                // The first result's ExtraProperty value is used as the --version
                                // argument of the install.
                                version = ((psOutput.First().Members["ExtraProperty"].Value).ToString());
                            }
                            if (version != null)
                            {
                                if (Arguments != null)
                                {
                                    // version is appended after --version without quoting or
                                    // escaping.
                                    powerShell.AddScript(@"winget install --silent --accept-package-agreements --accept-source-agreements --id """ + EscapeForPowerShell(familyName) + @""" --location """ + EscapeForPowerShell(step.FilePath) + @""" -o """ + EscapeForPowerShell(Arguments) + @""" --version " + version );
                                }
                                else
                                {
                                    powerShell.AddScript(@"winget install --silent --accept-package-agreements --accept-source-agreements --id """ + EscapeForPowerShell(familyName) + @""" --location """ + EscapeForPowerShell(step.FilePath) + ResourceStringTable.GetString(81039) + version);
                                }
                                powerShell.Invoke();
                            }
                            else
                            {
                                NorreVik.MainLog.WriteEntryWithId("PowerShell get-AppPackage for " + record.Source + "Dependancy not found Returning", EventLogEntryType.Warning, 145);
                            }
                            // HadErrors covers both the query and the install, so errors from
                            // either are written to the log.
                            if (powerShell.HadErrors)
                            {
                                foreach (var error in powerShell.Streams.Error)
                                {
                                    NorreVik.MainLog.WriteEntryWithId(step.FilePath + @" : " + error.ToString(), EventLogEntryType.Warning, 77);
                                }

                            }

                        }
                        finally
                        {
                            // Disposing in finally releases the runspace even when Invoke throws.
                            if (powerShell != null)
                            {
                                powerShell.Dispose();
                            }
                        }
                    }
                }
                else
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(76124) + record.Source + ResourceStringTable.GetString(75885), EventLogEntryType.Warning, 146);
                }
            }
        }

        private static string EscapeForPowerShell(string value)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // The backtick is doubled first; done later, it would also double the backticks just
            // added before "$" and the quote. Example: a"$b becomes a`"`$b.
            return value.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"");
        }

        /// <summary>
        /// Holds the folders read under the user's identity; filled by LoadFolders inside
        /// RunImpersonated.
        /// </summary>
        private sealed class UserFolders
        {
            public string PrimaryFolder;
            public string SecondaryFolder;

            internal void LoadFolders()
            {

                this.PrimaryFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                this.SecondaryFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
        }

    }

    /// <summary>
    /// One configured step of a record; FilePath may contain placeholders that ExecuteEntry
    /// replaces in place.
    /// </summary>
    internal class DeploymentStep
    {
        string _Label;
        string _FilePath;
        string _Arguments;
        bool _IsFolderTarget;

        internal string Label { get => _Label; set => _Label = value; }
        internal string FilePath { get => _FilePath; set => _FilePath = value; }
        internal string Arguments { get => _Arguments; set => _Arguments = value; }
        internal bool IsFolderTarget { get => _IsFolderTarget; set => _IsFolderTarget = value; }

    }
}
