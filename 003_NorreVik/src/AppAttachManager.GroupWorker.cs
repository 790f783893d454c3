/*
 * Handles one SessionRecord for the App Attach group worker. It drops records whose Title, Owner
 * or Label differ from fixed resource strings. For the rest it makes the MSIX package named in
 * Notes usable, using an installed copy, a staging script run for session packages (not IsFlagged)
 * or an attached App Attach disk for machine packages (IsFlagged), and builds ServiceSettings
 * requests for DispatchRequest. StagingStateManager.TryBegin and Complete bracket each staging
 * run; a worker that cannot claim a package waits in WaitForPackage and then looks it up again.
 * Every exit passes through the outer finally, which removes the record from Log.
 */
using System;
using System.Diagnostics;
using System.IO;
using ValnoTix.Storage;
using NorreVik.Nimp;

#pragma warning disable CA1416

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        private sealed partial class GroupWorker
        {
            /// <summary>
            /// Returns nothing and raises nothing for handled cases: results are package requests,
            /// event log entries and Log updates. Each of the several returns still reaches the
            /// finally below.
            /// </summary>
            internal void Run(SessionRecord record)
            {
                // The outer try has only a finally, so Log?.Remove(record) runs after the filter
                // returns, the early-install return, normal completion and the logged exception
                // path alike.
                try
                {
                    // Records with any other Title end here with no trace at all. The Owner and
                    // Label filters further down run only after tracing.
                    if (record.Title != ResourceStringTable.GetString(102201))
                    {
                        return;
                    }
                    // State.IsEnabled gates both traces. Records that later fail the Owner or
                    // Label checks are therefore still written to Log and to the user's text log
                    // before being dropped.
                    if (State.IsEnabled)
                    {
                        Log?.Record(record, record.Status + ResourceStringTable.GetString(102198) + record.Label + ResourceStringTable.GetString(102192) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                        // The user text log line starts with the local time as DateTime.ToString
                        // formats it, followed by the same fields that went to Log.
                        WriteLog(State.Message, DateTime.Now.ToString() + ResourceStringTable.GetString(102182) + record.Status + ResourceStringTable.GetString(102198) + record.Label + ResourceStringTable.GetString(102192) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                    }
                    // Only one owner value continues; other owners return with the record already
                    // traced.
                    if (record.Owner != ResourceStringTable.GetString(102161))
                    {
                        return;
                    }
                    // The same resource string (102118) is used below as LogonName in every
                    // ServiceSettings, so only records with that label produce requests.
                    if (record.Label != ResourceStringTable.GetString(102118))
                    {
                        return;
                    }
                    // Any exception thrown from here to the end, including in staging, lookups or
                    // the console-mode deployment, is caught by the handler at the bottom, logged
                    // as an error, and ends the run.
                    try
                    {
                        // Audit entry with every field that steers the branches below: Status,
                        // Category, the session message, Label, Source, Target and IsFlagged.
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(102110) + record.Status + ResourceStringTable.GetString(102094) + record.Category + ResourceStringTable.GetString(102078) + State.Message + ResourceStringTable.GetString(102067) + record.Label + ResourceStringTable.GetString(102198) + record.Source + ResourceStringTable.GetString(102037) + record.Target + ResourceStringTable.GetString(102031) + record.IsFlagged.ToString(), EventLogEntryType.Information, ConstantTable.e(973));
                        // Early path for the status that is compared again further down (102009)
                        // on an unlocked record. Locked records skip straight to the
                        // PackageManager lookup.
                        if (record.Status == ResourceStringTable.GetString(102009) && !record.IsLocked)
                        {
                            // A null result means no installed copy is known, and control falls
                            // through to the general path at the lookup below.
                            string installedPath = AppControlDeployer.FindInstalledPackage(record.Notes);
                            if (installedPath != null)
                            {
                                // For flagged records this block only logs when
                                // CheckSharedFolderDirectory fails. No request is sent and there
                                // is no return, so control continues into the general path with
                                // the same record.
                                if (record.IsFlagged)
                                {
                                    if (!CheckSharedFolderDirectory(installedPath))
                                    {
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(101992) + installedPath + ResourceStringTable.GetString(127049) + record.Notes + ResourceStringTable.GetString(127964), EventLogEntryType.Information, ConstantTable.e(1180));
                                    }
                                }
                                else
                                {
                                    // Unflagged records with a failing CheckSharedFolderDirectory
                                    // get one ProcessPackage attempt. Success and failure are
                                    // logged with different ids (1181 information, 1182 warning),
                                    // and the request is built either way.
                                    if (!CheckSharedFolderDirectory(installedPath))
                                    {
                                        if (AppControlDeployer.ProcessPackage(installedPath))
                                        {
                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(101992) + installedPath + ResourceStringTable.GetString(127869) + record.Notes + ResourceStringTable.GetString(127602) + State.Message + ResourceStringTable.GetString(119419), EventLogEntryType.Information, ConstantTable.e(1181));
                                        }
                                        else
                                        {
                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(101992) + installedPath + ResourceStringTable.GetString(120288) + State.Message + ResourceStringTable.GetString(120074) + record.Notes + ResourceStringTable.GetString(119957), EventLogEntryType.Warning, ConstantTable.e(1182));
                                        }
                                    }
                                    else
                                    {
                                        // The check passed, so only an information entry is
                                        // written before the request is built.
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(121166) + record.Notes + ResourceStringTable.GetString(121112) + installedPath + ResourceStringTable.GetString(121077) + State.Message + ResourceStringTable.GetString(121014), EventLogEntryType.Information, ConstantTable.e(1183));
                                    }
                                    // Unlike the later requests, ComputerName carries the package
                                    // version string from GetPackageVersion rather than
                                    // record.Target. IsEnabled and IsDefault are fixed to false,
                                    // and ServiceName and ServiceDescription stay unset.
                                    var pkg = new ServiceSettings
                                    {
                                        LogonName = ResourceStringTable.GetString(102118),
                                        DisplayName = ResourceStringTable.GetString(120972),
                                        GroupName = installedPath,
                                        SessionKey = record.Source,
                                        ComputerName = AppControlDeployer.GetPackageVersion(installedPath).ToString(),
                                        IsEnabled = false,
                                        IsDefault = false
                                    };
                                    // The Log entry shows Source and that version string, matching
                                    // what was put in the request.
                                    Log?.Update(record, ResourceStringTable.GetString(120965) + record.Source + ResourceStringTable.GetString(102195) + pkg.ComputerName);
                                    DispatchRequest(pkg, State.Code, State.Message, State.IsPending, State.IsEnabled);
                                    // This return skips the general path completely, including the
                                    // status check near the end; the outer finally still removes
                                    // the record.
                                    return;
                                }
                            }
                        }
                        // isInstalled and text describe what PackageManager finds for Notes. text
                        // stays null when nothing is found, and that null can later reach
                        // GroupName in the request at the end.
                        bool isInstalled = false;
                        string text = null;
                        var packageManager = new Windows.Management.Deployment.PackageManager();
                        // Notes is used as the package full name here and in every later
                        // FindPackage call. The code treats a null result as not installed.
                        Windows.ApplicationModel.Package mainPackageFinal = packageManager.FindPackage(record.Notes);
                        // Default path built from ServiceBootstrap.AdapterName and Notes. It is
                        // replaced only when the package reports a non-empty installed path.
                        string directoryName = ServiceBootstrap.AdapterName + ResourceStringTable.GetString(121851) + record.Notes + ResourceStringTable.GetString(121839);
                        // The empty catch covers the property reads, which can throw, for instance
                        // when FindPackage returned null. In that case directoryName keeps the
                        // default built above.
                        try
                        {
                            if (mainPackageFinal.InstalledLocation != null)
                            {
                                if (mainPackageFinal.InstalledLocation.Path != null)
                                {
                                    if (mainPackageFinal.InstalledLocation.Path != "")
                                    {
                                        // Both the default and this value end with the same
                                        // resource suffix (121839). File.Exists checks this path
                                        // later for existing packages.
                                        directoryName = mainPackageFinal.InstalledLocation.Path + ResourceStringTable.GetString(121839);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                        // health stays non-null only when a package was found, checked, and
                        // NeedsAttention came back false. That value is used solely by the Reason
                        // log entries below.
                        PackageHealthInfo health = null;
                        if (mainPackageFinal != null)
                        {
                            // Flagged records and other statuses count as installed as soon as
                            // FindPackage returns something; only the unflagged case with the
                            // status below gets a health check.
                            text = mainPackageFinal.Id.FullName;
                            isInstalled = true;
                            if (!record.IsFlagged && record.Status == ResourceStringTable.GetString(102009))
                            {
                                // First health read. Its last argument is true here and false for
                                // the re-read after waiting.
                                health = StagingStateManager.GetHealth(record.Notes, true, false, true);
                                // The wait happens only when the health state equals the table
                                // value and StagingStateManager reports the package as still being
                                // staged by another worker.
                                if ((int)health.State == ConstantTable.e(9) && StagingStateManager.IsStaging(record.Notes))
                                {
                                    NorreVik.ClientLog.WriteEntryWithId(record.Notes + ResourceStringTable.GetString(121817) + State.Message + ResourceStringTable.GetString(122549), EventLogEntryType.Information, ConstantTable.e(987));
                                    // If the wait times out, WaitForPackage has already logged a
                                    // warning, and the first health reading is kept.
                                    if (WaitForPackage(record.Notes, State.Message))
                                    {
                                        health = StagingStateManager.GetHealth(record.Notes, true, false, false);
                                    }
                                }
                                // The two outcomes: NeedsAttention false clears isInstalled and
                                // keeps health for logging, while NeedsAttention true keeps
                                // isInstalled true and drops health. In short, a found package
                                // counts as present only when NeedsAttention is true.
                                if (!health.NeedsAttention)
                                {
                                    isInstalled = false;
                                }
                                else
                                {
                                    health = null;
                                }
                            }
                        }
                        // Everything up to the final status check applies only to this status
                        // value.
                        if (record.Status == ResourceStringTable.GetString(102009))
                        {
                            // skipDeployment blocks all staging and dispatching. packagePresent
                            // selects the existing-package path. attachDisk starts true and is
                            // only cleared for flagged records whose directoryName file is
                            // missing; it is passed to AttachAppDisk later.
                            bool skipDeployment = false;
                            bool packagePresent = false;
                            bool attachDisk = true;
                            if (isInstalled)
                            {
                                packagePresent = true;
                            }
                            else if (record.Reason != null)
                            {
                                // Reason is consulted only when the package is not counted as
                                // present. This first value only adds an information entry, with
                                // health details when available, and deployment continues.
                                if (record.Reason == ResourceStringTable.GetString(122509))
                                {
                                    if (health != null)
                                    {
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(122505) + health.State.ToString() + ResourceStringTable.GetString(102192) + health.Source + ResourceStringTable.GetString(122450) + State.Message + ResourceStringTable.GetString(115146) + record.Source + ResourceStringTable.GetString(115044) + record.Target + ResourceStringTable.GetString(114846) + record.Summary, EventLogEntryType.Information, ConstantTable.e(974));
                                    }
                                    else
                                    {
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(139603) + State.Message + ResourceStringTable.GetString(115146) + record.Source + ResourceStringTable.GetString(115044) + record.Target + ResourceStringTable.GetString(114846) + record.Summary, EventLogEntryType.Information, ConstantTable.e(974));
                                    }
                                }
                                // This second value logs (a warning when health exists) and sets
                                // skipDeployment. The record then gets no staging, no attach and
                                // no request from this branch.
                                if (record.Reason == ResourceStringTable.GetString(140287))
                                {
                                    if (health != null)
                                    {
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(140258) + State.Message + ResourceStringTable.GetString(140024) + health.State.ToString() + ResourceStringTable.GetString(102192) + health.Source + ResourceStringTable.GetString(139963) + record.Source + ResourceStringTable.GetString(115044) + record.Target + ResourceStringTable.GetString(114846) + record.Summary, EventLogEntryType.Warning, ConstantTable.e(1184));
                                    }
                                    else
                                    {
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(139832) + record.Source + ResourceStringTable.GetString(115044) + record.Target + ResourceStringTable.GetString(114846) + record.Summary, EventLogEntryType.Information, ConstantTable.e(975));
                                    }
                                    skipDeployment = true;
                                }
                            }
                            if (!skipDeployment)
                            {
                                // Existing-package path. It needs both packagePresent and the full
                                // name in text; text is set whenever isInstalled was true.
                                if (packagePresent && text != null)
                                {
                                    bool deployPackage = true;
                                    // Flagged example: when the file at directoryName does not
                                    // exist, all three flags turn false. The next block is
                                    // skipped, and the machine-package branch below runs with
                                    // attachDisk false.
                                    if (record.IsFlagged)
                                    {
                                        try
                                        {
                                            if (!File.Exists(directoryName))
                                            {
                                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(141552) + directoryName + ResourceStringTable.GetString(141464) + State.Message + ResourceStringTable.GetString(142328) + record.Source + ResourceStringTable.GetString(115044) + record.Target, EventLogEntryType.Information, ConstantTable.e(977));
                                                deployPackage = false;
                                                packagePresent = false;
                                                attachDisk = false;
                                            }
                                        }
                                        catch
                                        {
                                            // An exception from the existence check is handled
                                            // like a missing file but logged with id 980 instead
                                            // of 977.
                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(141552) + directoryName + ResourceStringTable.GetString(141464) + State.Message + ResourceStringTable.GetString(142328) + record.Source + ResourceStringTable.GetString(115044) + record.Target, EventLogEntryType.Information, ConstantTable.e(980));
                                            attachDisk = false;
                                            deployPackage = false;
                                            packagePresent = false;
                                        }
                                    }
                                    // Unflagged: a missing file clears deployPackage and
                                    // packagePresent but leaves attachDisk alone. The
                                    // session-package branch below then stages the package again.
                                    if (!record.IsFlagged)
                                    {
                                        try
                                        {
                                            if (!File.Exists(directoryName))
                                            {
                                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(141552) + directoryName + ResourceStringTable.GetString(142244) + State.Message + ResourceStringTable.GetString(142328) + record.Source + ResourceStringTable.GetString(115044) + record.Target, EventLogEntryType.Information, ConstantTable.e(981));
                                                deployPackage = false;
                                                packagePresent = false;
                                            }
                                        }
                                        catch
                                        {
                                            // Exception case for the unflagged check: same outcome
                                            // as a missing file, logged with id 982.
                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(141552) + directoryName + ResourceStringTable.GetString(142244) + State.Message + ResourceStringTable.GetString(142328) + record.Source + ResourceStringTable.GetString(115044) + record.Target, EventLogEntryType.Information, ConstantTable.e(982));
                                            deployPackage = false;
                                            packagePresent = false;
                                        }
                                    }
                                    // Reached only when the file at directoryName exists.
                                    if (deployPackage)
                                    {
                                        // When the shared-folder check on the full name fails,
                                        // flagged records only log, and unflagged records get one
                                        // ProcessPackage attempt. The request below is dispatched
                                        // in every case.
                                        if (!CheckSharedFolderDirectory(text))
                                        {
                                            if (record.IsFlagged)
                                            {
                                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(101992) + text + ResourceStringTable.GetString(142682) + State.Message + ResourceStringTable.GetString(142474), EventLogEntryType.Information, ConstantTable.e(1180));
                                            }
                                            else if (AppControlDeployer.ProcessPackage(text))
                                            {
                                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(101992) + text + ResourceStringTable.GetString(143045) + State.Message + ResourceStringTable.GetString(142474), EventLogEntryType.Information, ConstantTable.e(1185));
                                            }
                                            else
                                            {
                                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(101992) + text + ResourceStringTable.GetString(120288) + State.Message + ResourceStringTable.GetString(142474), EventLogEntryType.Warning, ConstantTable.e(1182));
                                            }
                                        }
                                        // Full request for an existing package: IsEnabled mirrors
                                        // IsLocked, IsDefault mirrors IsFlagged, and ServiceName
                                        // and ServiceDescription come from Detail and Summary.
                                        var pkg = new ServiceSettings
                                        {
                                            LogonName = ResourceStringTable.GetString(102118),
                                            DisplayName = ResourceStringTable.GetString(120972),
                                            GroupName = text,
                                            SessionKey = record.Source,
                                            ComputerName = record.Target,
                                            IsEnabled = record.IsLocked,
                                            ServiceName = record.Detail,
                                            ServiceDescription = record.Summary,
                                            IsDefault = record.IsFlagged
                                        };
                                        Log?.Update(record, ResourceStringTable.GetString(120965) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                                        DispatchRequest(pkg, State.Code, State.Message, State.IsPending, State.IsEnabled);
                                    }
                                }
                                // The package is not usable, either never present or cleared
                                // above. IsFlagged does not change within Run, so only one of the
                                // two branches below runs.
                                if (!packagePresent)
                                {
                                    // Session package
                                    if (!record.IsFlagged)
                                    {
                                        // deployed is set only after a request is dispatched; it
                                        // decides the warning at the end of this branch.
                                        bool deployed = false;
                                        // Claims staging for Notes. The finally releases the claim
                                        // with Complete even when the console-mode branch throws
                                        // and the exception goes on to the outer handler.
                                        if (StagingStateManager.TryBegin(record.Notes, ResourceStringTable.GetString(135255)))
                                        {
                                            try
                                            {
                                                Log?.Update(record, ResourceStringTable.GetString(136077) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                                                // Console mode runs the script lookup and deployment
                                                // in the current identity, with no logon session.
                                                if (NorreVik.IsConsoleMode)
                                                {
                                                    // The script path comes from Detail and Summary. A
                                                    // missing file is only logged (1186), and the lookup
                                                    // below then finds nothing new.
                                                    string script = ResolveInstallPath(record.Detail, record.Summary);
                                                    if (ServiceFileManager.FileExists(script))
                                                    {
                                                        PackageDeployer.RunDeploymentFlow(record.Notes, null, script, true, true);
                                                    }
                                                    else
                                                    {
                                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(135977) + script + ResourceStringTable.GetString(135952) + State.Message + ResourceStringTable.GetString(135854), EventLogEntryType.Warning, ConstantTable.e(1186));
                                                    }
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        // Opens a NewCredentials logon session with the
                                                        // service credentials for the script lookup and
                                                        // deployment, and disposes it when the block ends.
                                                        using (LogonSession logonToken = LogonSession.Create(ServiceCredentials.Domain, ServiceCredentials.UserName, ServiceCredentials.SecurePassword, LogonType.NewCredentials))
                                                        {
                                                            string script = ResolveInstallPath(record.Detail, record.Summary);
                                                            if (ServiceFileManager.FileExists(script))
                                                            {
                                                                PackageDeployer.RunDeploymentFlow(record.Notes, null, script, true, true);
                                                            }
                                                            else
                                                            {
                                                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(135977) + script + ResourceStringTable.GetString(135952) + State.Message + ResourceStringTable.GetString(135854), EventLogEntryType.Warning, ConstantTable.e(1187));
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Failures in this branch are logged to MainLog, and
                                                        // processing continues to the package lookup below
                                                        // instead of ending the run.
                                                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(136613) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1188));
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                StagingStateManager.Complete(record.Notes);
                                            }
                                        }
                                        else
                                        {
                                            // Another worker holds the claim: log, mark the record
                                            // in Log, then wait. The wait result is ignored
                                            // because the lookup below decides the outcome.
                                            NorreVik.ClientLog.WriteEntryWithId(record.Notes + ResourceStringTable.GetString(136411) + State.Message + ResourceStringTable.GetString(136927), EventLogEntryType.Information, ConstantTable.e(987));
                                            Log?.Update(record, ResourceStringTable.GetString(136870) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                                            WaitForPackage(record.Notes, State.Message);
                                        }

                                        // Looked up again after staging or waiting. A request goes
                                        // out only when the package now exists and NeedsAttention
                                        // is true, the same rule used for installed packages
                                        // above.
                                        Windows.ApplicationModel.Package packageFinal = packageManager.FindPackage(record.Notes);
                                        if (packageFinal != null && StagingStateManager.GetHealth(record.Notes, true, false, false).NeedsAttention)
                                        {
                                            text = packageFinal.Id.FullName;
                                            // Session-package request: IsDefault is always false.
                                            // The other fields follow the existing-package
                                            // request.
                                            var packageInfo = new ServiceSettings
                                            {
                                                LogonName = ResourceStringTable.GetString(102118),
                                                DisplayName = ResourceStringTable.GetString(120972),
                                                GroupName = text,
                                                SessionKey = record.Source,
                                                ComputerName = record.Target,
                                                IsEnabled = record.IsLocked,
                                                ServiceName = record.Detail,
                                                ServiceDescription = record.Summary,
                                                IsDefault = false
                                            };
                                            Log?.Update(record, ResourceStringTable.GetString(120965) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                                            DispatchRequest(packageInfo, State.Code, State.Message, State.IsPending, State.IsEnabled);
                                            deployed = true;
                                        }
                                        // Covers a missing script, a failed deployment, a
                                        // timed-out wait and a package that is present but with
                                        // NeedsAttention false.
                                        if (!deployed)
                                        {
                                            NorreVik.ClientLog.WriteEntryWithId(record.Notes + ResourceStringTable.GetString(137364) + State.Message + ResourceStringTable.GetString(162343), EventLogEntryType.Warning, ConstantTable.e(1189));
                                            if (State.IsEnabled)
                                            {
                                                WriteLog(State.Message, DateTime.Now.ToString() + ResourceStringTable.GetString(163260) + record.Notes + ResourceStringTable.GetString(163154));
                                            }
                                        }
                                    }

                                    // Machine package
                                    if (record.IsFlagged)
                                    {
                                        // Machine packages are attached only when
                                        // Settings2.IsTelemetryOn is set; otherwise a warning
                                        // (1194) is the only result.
                                        if (Settings2.IsTelemetryOn)
                                        {
                                            if (StagingStateManager.TryBegin(record.Notes, ResourceStringTable.GetString(135255)))
                                            {
                                                try
                                                {
                                                    Log?.Update(record, ResourceStringTable.GetString(136077) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                                                    if (NorreVik.IsConsoleMode)
                                                    {
                                                        // The manifest is the share item for Notes that has
                                                        // App Attach disk fields. Null leads to a warning
                                                        // naming Summary, and nothing is attached.
                                                        Item manifest = ReadPackageManifest(record, State.Message);
                                                        if (manifest != null)
                                                        {
                                                            // attachDisk is false only when the existing-package
                                                            // check above found no file at directoryName.
                                                            AppControlDeployer.AttachAppDisk(manifest, attachDisk);
                                                        }
                                                        else
                                                        {
                                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(163035) + record.Summary + ResourceStringTable.GetString(162942) + State.Message + ResourceStringTable.GetString(155899), EventLogEntryType.Warning, ConstantTable.e(1190));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        try
                                                        {
                                                            // Same credentialed session as in the
                                                            // session-package branch, but wrapped around the
                                                            // manifest read and the attach.
                                                            using (LogonSession logonToken = LogonSession.Create(ServiceCredentials.Domain, ServiceCredentials.UserName, ServiceCredentials.SecurePassword, LogonType.NewCredentials))
                                                            {
                                                                Item manifest = ReadPackageManifest(record, State.Message);
                                                                if (manifest != null)
                                                                {
                                                                    AppControlDeployer.AttachAppDisk(manifest, attachDisk);
                                                                }
                                                                else
                                                                {
                                                                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(163035) + record.Summary + ResourceStringTable.GetString(162942) + State.Message + ResourceStringTable.GetString(155899), EventLogEntryType.Warning, ConstantTable.e(1191));
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Logged to MainLog and not rethrown, so the lookup
                                                            // below still runs.
                                                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(155742) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1192));
                                                        }
                                                    }
                                                }
                                                finally
                                                {
                                                    StagingStateManager.Complete(record.Notes);
                                                }
                                            }
                                            else
                                            {
                                                NorreVik.ClientLog.WriteEntryWithId(record.Notes + ResourceStringTable.GetString(156639) + State.Message + ResourceStringTable.GetString(136927), EventLogEntryType.Information, ConstantTable.e(990));
                                                Log?.Update(record, ResourceStringTable.GetString(136870) + record.Source + ResourceStringTable.GetString(102195) + record.Target);
                                                // As in the session branch, the wait result is
                                                // ignored and the lookup decides.
                                                WaitForPackage(record.Notes, State.Message);
                                            }

                                            // Unlike the session branch, presence alone is enough
                                            // here; no health check is made before dispatching.
                                            Windows.ApplicationModel.Package machinePackage = packageManager.FindPackage(record.Notes);
                                            if (machinePackage != null)
                                            {
                                                text = machinePackage.Id.FullName;
                                                // Machine request: IsDefault true, with no
                                                // ServiceName or ServiceDescription.
                                                var pkg = new ServiceSettings
                                                {
                                                    LogonName = ResourceStringTable.GetString(102118),
                                                    DisplayName = ResourceStringTable.GetString(120972),
                                                    GroupName = text,
                                                    IsDefault = true,
                                                    SessionKey = record.Source,
                                                    ComputerName = record.Target,
                                                    IsEnabled = record.IsLocked
                                                };
                                                DispatchRequest(pkg, State.Code, State.Message, State.IsPending, State.IsEnabled);
                                            }
                                            else
                                            {
                                                NorreVik.ClientLog.WriteEntryWithId(record.Notes + ResourceStringTable.GetString(156242) + State.Message + ResourceStringTable.GetString(162343), EventLogEntryType.Warning, ConstantTable.e(1193));
                                            }
                                        }
                                        else
                                        {
                                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(157078) + State.Message + ResourceStringTable.GetString(156948), EventLogEntryType.Warning, ConstantTable.e(1194));
                                        }
                                    }
                                }
                            }
                        }
                        // Separate check on a second status value, run after the branch above
                        // without an else. GroupName is text, which is null when FindPackage found
                        // nothing for Notes.
                        if (record.Status == ResourceStringTable.GetString(156876))
                        {
                            var pkg = new ServiceSettings
                            {
                                LogonName = ResourceStringTable.GetString(102118),
                                DisplayName = ResourceStringTable.GetString(156759),
                                GroupName = text
                            };
                            DispatchRequest(pkg, State.Code, State.Message, State.IsPending, State.IsEnabled);
                        }
                        return;
                    }
                    catch (Exception ex15)
                    {
                        // The log entry names the session message and the exception message, and
                        // the run ends with the record removed by the outer finally.
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(157632) + State.Message + ResourceStringTable.GetString(157562) + ex15.Message, EventLogEntryType.Error, ConstantTable.e(348));
                        return;
                    }
                }
                finally
                {
                    // Runs last on every path. Log may be null, and then nothing happens.
                    Log?.Remove(record);
                }
            }

            /// <summary>
            /// Hands one MSIX request to a PackageWorker as the user of session code (directly in
            /// console mode): Deploy registers or removes it, and a registration that failed
            /// (Package set) is tried once more with RegisterPackage. With enabled set, the
            /// worker's last note goes to the user's text log.
            /// </summary>
            private void DispatchRequest(ServiceSettings request, int code, string message, bool pending, bool enabled)
            {
                // A new worker per request; its Context carries the request in and the worker's
                // log text out.
                PackageWorker worker = new PackageWorker();
                // The parameter mapping is easy to misread: message becomes DisplayName, pending
                // becomes Force, and enabled becomes IsQuiet.
                worker.Context = new InstallContext { Request = request, DisplayName = message, Force = pending, IsQuiet = enabled };
                // Both calls sit in one delegate, so the retry runs under the same identity as the
                // first attempt.
                Action work = () =>
                {
                    worker.Deploy();
                    if (worker.Package != null)
                    {
                        worker.RegisterPackage();
                    }
                };
                try
                {
                    // Console mode runs the work directly under the current identity.
                    if (NorreVik.IsConsoleMode)
                    {
                        work();
                    }
                    else
                    {
                        // The token for the session code (State.Code) is disposed when the block
                        // ends. RunImpersonated runs the delegate as that user and returns to the
                        // caller's identity afterwards.
                        using (Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token = Uimp.TokenAccessor.GetUserToken(code))
                        {
                            System.Security.Principal.WindowsIdentity.RunImpersonated(token, work);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Token and worker failures are logged with the group name and not rethrown,
                    // so Run goes on after a failed request.
                    NorreVik.MainLog.WriteEntryWithId("Package request " + request.GroupName + " for " + message + " failed: " + ex.Message, EventLogEntryType.Warning, ConstantTable.e(348));
                }
                // The worker's log is written even after a failure, holding whatever the worker
                // recorded up to that point.
                if (enabled)
                {
                    WriteLog(message, worker.Context.Log);
                }
            }

            /// <summary>
            /// Waits while another worker stages the package. False when it is still being staged
            /// after OperationTimeout.
            /// </summary>
            private bool WaitForPackage(string packageName, string message)
            {
                // Returns true as soon as the package is no longer being staged within
                // OperationTimeout.
                if (StagingStateManager.WaitUntilNotStaging(packageName, StagingStateManager.OperationTimeout))
                {
                    return true;
                }
                // The warning shows TotalMinutes as a double; for example, a 150-second timeout
                // prints as 2.5 minutes.
                NorreVik.ClientLog.WriteEntryWithId(packageName + " is still being staged after " + StagingStateManager.OperationTimeout.TotalMinutes.ToString() + " minutes, for " + message, EventLogEntryType.Warning, ConstantTable.e(987));
                return false;
            }

            /// <summary>
            /// The share content item of the record's package (Notes) with App Attach disk fields,
            /// completed by EnsureAttachMetadata; null when there is none or it is unusable.
            /// </summary>
            private Item ReadPackageManifest(SessionRecord record, string message)
            {
                Item item;
                // The lock on AllItems is held only for the search. EnsureAttachMetadata then runs
                // outside it, on the item that was found.
                lock (AppControlDeployer.AllItems)
                {
                    // Find returns the first match. Names are compared ignoring case, and entries
                    // with an empty AppAttachDiskpath never match, so they cannot hide a usable
                    // entry for the same package.
                    item = AppControlDeployer.AllItems.Find(entry => entry != null && !string.IsNullOrEmpty(entry.AppAttachDiskpath) && string.Equals(entry.MsixItemFullPackageName, record.Notes, StringComparison.OrdinalIgnoreCase));
                }
                // A missing item and an item that EnsureAttachMetadata rejects both give null,
                // which the machine branch logs as a warning.
                if (item == null || !AppControlDeployer.EnsureAttachMetadata(item))
                {
                    return null;
                }
                return item;
            }
        }
    }
}
#pragma warning restore CA1416
