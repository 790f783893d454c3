/*
 * Installs, reregisters and removes app packages through the Windows PackageManager and records
 * each outcome in the client log and in a shared context. An InstallContext carries one request's
 * settings and collects its results. A PackageWorker reads that context, and Deploy chooses its
 * action by comparing the request's DisplayName with resource strings. On the register path, an
 * installed package that is newer than the requested version can block the call, and failures
 * leave a UserSessionInfo record in Package. RegisterPackage needs that Package record to be set
 * already, because it takes its full name from AccountName.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Management.Deployment;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Holds the state of one install or removal request, shared between the caller and a
        /// PackageWorker. Force, IsQuiet and PackageFilter are inputs. Log and InstalledName are
        /// written back by the worker, and each quiet-mode assignment replaces the previous Log
        /// text rather than appending to it.
        /// </summary>
        private sealed class InstallContext
        {
            /// <summary>
            /// Supplies the action selector (DisplayName), the package full name (GroupName), the
            /// name to match (SessionKey), the requested version text (ComputerName) and the
            /// IsEnabled and IsDefault flags that the worker reads.
            /// </summary>
            public ServiceSettings Request;
            /// <summary>
            /// Used only as text in log messages. It is distinct from Request.DisplayName, which
            /// chooses the action in Deploy.
            /// </summary>
            public string DisplayName;
            public bool Force;
            public bool IsQuiet;
            /// <summary>
            /// Holds only the last status line written in quiet mode, prefixed with the local time.
            /// </summary>
            public string Log;
            /// <summary>
            /// Set to the package full name only when a registration completes successfully, so it
            /// stays unchanged after an error, a cancel or a skip.
            /// </summary>
            public string InstalledName;
            /// <summary>
            /// Chooses which installed packages count as the same app in the version check. When it
            /// is left null, Deploy fills it with MatchesPackageName on first use and caches it
            /// here.
            /// </summary>
            public Func<Windows.ApplicationModel.Package, bool> PackageFilter;

            /// <summary>
            /// Matches a package by an ordinal, case-sensitive comparison of its identity name
            /// against Request.SessionKey. A null SessionKey matches nothing.
            /// </summary>
            internal bool MatchesPackageName(Windows.ApplicationModel.Package package)
            {
                return package.Id.Name == Request.SessionKey;
            }
        }

        private sealed partial class PackageWorker
        {
            /// <summary>
            /// Holds the failure record for this package. Deploy replaces it on register errors,
            /// cancels and unknown statuses, and its exception handler fills it only if it is still
            /// null. RegisterPackage reads AccountName from it.
            /// </summary>
            public UserSessionInfo Package;
            public InstallContext Context;

            /// <summary>
            /// Runs the register action and then the removal action, each guarded by its own
            /// DisplayName comparison and a non-null GroupName. It first returns silently when
            /// LogonName does not match the expected resource string. Any exception outside the
            /// inner version check ends in the outer handler, which logs it.
            /// </summary>
            internal void Deploy()
            {
                PackageManager packageManager = new PackageManager();
                if (Context.Request.LogonName != ResourceStringTable.GetString(123668))
                {
                    return;
                }

                try
                {
                    // The register path. The version check below can decide to skip the
                    // deployment; otherwise the package is registered by full name and the result
                    // is logged.
                    if (Context.Request.DisplayName == ResourceStringTable.GetString(123575) && Context.Request.GroupName != null)
                    {
                        bool skip = false;
                        try
                        {
                            // Passing an empty user security ID queries packages for the current
                            // user. The Where clause is deferred, so both Count and the loop below
                            // run the filter over the result.
                            IEnumerable<Windows.ApplicationModel.Package> installed = packageManager.FindPackagesForUser(string.Empty)
                                .Where(Context.PackageFilter ?? (Context.PackageFilter = Context.MatchesPackageName));
                            if (installed.Count() > 0)
                            {
                                // Parsing the requested version can throw on malformed text. The
                                // inner catch logs that as a warning and leaves skip false, so a
                                // bad version string still leads to a deployment.
                                Version requested = Version.Parse(Context.Request.ComputerName);
                                foreach (Windows.ApplicationModel.Package package in installed)
                                {
                                    var version = package.Id.Version;
                                    // Rebuilds the installed version from its four numeric parts
                                    // through a resource format string, so that it can be compared
                                    // with System.Version.
                                    string text = string.Format(ResourceStringTable.GetString(123560), version.Major, version.Minor, version.Build, version.Revision);
                                    if (Version.Parse(text) > requested)
                                    {
                                        // IsEnabled therefore both permits registering over a
                                        // newer installed copy and, below, forces the running app
                                        // to shut down during deployment.
                                        skip = !Context.Request.IsEnabled;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(123474) + Context.Request.GroupName +
                                ResourceStringTable.GetString(123416) + Context.DisplayName +
                                ResourceStringTable.GetString(123404) + ex.Message +
                                ResourceStringTable.GetString(123397),
                                EventLogEntryType.Warning, ConstantTable.e(1195));
                        }

                        if (!skip)
                        {
                            // Extraction runs before registration and only when Force is set
                            // together with one of the two global mode flags.
                            if (Settings2.IsSchedulerOn && Context.Force)
                            {
                                AppAttachManager.ExtractPackage(Context.Request.GroupName, Context.DisplayName);
                            }
                            if (Settings2.IsBatchMode && Context.Force)
                            {
                                AppAttachManager.ExtractPackage(Context.Request.GroupName, Context.DisplayName);
                            }

                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(124391) + Context.Request.GroupName +
                                ResourceStringTable.GetString(123416) + Context.DisplayName,
                                EventLogEntryType.Information, ConstantTable.e(1196));

                            Stopwatch stopwatch = new Stopwatch();
                            stopwatch.Start();
                            // ForceApplicationShutdown lets the deployment close running instances
                            // of the app; None leaves them running.
                            DeploymentOptions options = Context.Request.IsEnabled
                                ? DeploymentOptions.ForceApplicationShutdown
                                : DeploymentOptions.None;
                            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation =
                                packageManager.RegisterPackageByFullNameAsync(Context.Request.GroupName, null, options);

                            DeploymentWaiter waiter = new DeploymentWaiter(operation);
                            // DeploymentWaiter waits up to PendingCheckDelay. A result of 1, or a
                            // cancel request, logs a warning that includes the delay in minutes.
                            // Control then falls through to the status checks either way.
                            if ((int)waiter.WaitOrCancel(StagingStateManager.PendingCheckDelay) == 1 || waiter.IsCancelRequested)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(
                                    ResourceStringTable.GetString(124350) + Context.Request.GroupName +
                                    ResourceStringTable.GetString(124313) + Context.DisplayName +
                                    ResourceStringTable.GetString(124245) + StagingStateManager.PendingCheckDelay.TotalMinutes.ToString() +
                                    ResourceStringTable.GetString(124192),
                                    EventLogEntryType.Warning, ConstantTable.e(1039));
                            }
                            stopwatch.Stop();

                            // Status is read once after the wait. A deployment that is still
                            // running at this point matches none of the three named states and is
                            // handled by the final else branch.
                            if (operation.Status == AsyncStatus.Error)
                            {
                                // The error code is projected as an exception object. The
                                // null-conditional call makes a missing code concatenate as empty
                                // text instead of throwing.
                                DeploymentResult result = operation.GetResults();
                                string errorCode = operation.ErrorCode?.ToString();
                                NorreVik.ClientLog.WriteEntryWithId(
                                    ResourceStringTable.GetString(124160) + Context.Request.GroupName +
                                    ResourceStringTable.GetString(124121) + Context.DisplayName +
                                    ResourceStringTable.GetString(124107) + errorCode +
                                    ResourceStringTable.GetString(124068) + StagingStateManager.DescribeDeploymentError(operation, result) +
                                    ResourceStringTable.GetString(124070) + result.ErrorText,
                                    EventLogEntryType.Warning, ConstantTable.e(1197));

                                // Replaces any earlier record with a fresh one. SessionId joins
                                // the error code and the error text with a resource separator.
                                Package = new UserSessionInfo();
                                Package.AccountName = Context.Request.GroupName;
                                Package.SessionId = operation.ErrorCode?.ToString() + ResourceStringTable.GetString(124045) + result.ErrorText;
                                // IsActive comes from RuntimeInstaller's check of the error code
                                // and text. IsExcluded is a case-insensitive substring test on the
                                // error text and is false when the text is null.
                                Package.IsActive = RuntimeInstaller.IsPackageMissing(operation.ErrorCode, result.ErrorText);
                                Package.IsExcluded = result.ErrorText != null &&
                                    result.ErrorText.IndexOf(ResourceStringTable.GetString(124005), StringComparison.OrdinalIgnoreCase) >= 0;

                                // A staging event is written only for requests that are not
                                // default and whose error text StagingStateManager classifies as
                                // excluded.
                                if (!Context.Request.IsDefault && StagingStateManager.IsExcludedPackage(result.ErrorText))
                                {
                                    StagingStateManager.LogStageEvent(
                                        Context.Request.GroupName,
                                        ResourceStringTable.GetString(123973) + Context.DisplayName,
                                        StagingStateManager.DescribeDeploymentError(operation, result) + result.ErrorText);
                                }
                                if (Context.IsQuiet)
                                {
                                    Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(123967) +
                                        Context.Request.GroupName + ResourceStringTable.GetString(123907);
                                }
                            }
                            else if (operation.Status == AsyncStatus.Canceled)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(
                                    ResourceStringTable.GetString(124350) + Context.Request.GroupName +
                                    ResourceStringTable.GetString(124911) + Context.DisplayName,
                                    EventLogEntryType.Warning, ConstantTable.e(1198));
                                // A canceled registration records a fixed resource string in
                                // SessionId rather than an error code.
                                Package = new UserSessionInfo();
                                Package.AccountName = Context.Request.GroupName;
                                Package.SessionId = ResourceStringTable.GetString(124877);
                            }
                            else if (operation.Status == AsyncStatus.Completed)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(
                                    ResourceStringTable.GetString(124841) + Context.Request.GroupName +
                                    ResourceStringTable.GetString(124787) + stopwatch.Elapsed.TotalSeconds.ToString() +
                                    ResourceStringTable.GetString(126243) + Context.DisplayName,
                                    EventLogEntryType.Information, ConstantTable.e(1199));
                                // Success leaves Package untouched, so callers see a completed
                                // registration through InstalledName.
                                Context.InstalledName = Context.Request.GroupName;
                                if (Context.IsQuiet)
                                {
                                    Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(126124) + Context.Request.GroupName;
                                }
                            }
                            else
                            {
                                NorreVik.ClientLog.WriteEntryWithId(
                                    ResourceStringTable.GetString(124160) + Context.Request.GroupName +
                                    ResourceStringTable.GetString(124121) + Context.DisplayName +
                                    ResourceStringTable.GetString(124107),
                                    EventLogEntryType.Warning, ConstantTable.e(1200));
                                // This branch covers any status other than Error, Canceled or
                                // Completed, including a deployment still running after the wait,
                                // and records a fixed resource string.
                                Package = new UserSessionInfo();
                                Package.AccountName = Context.Request.GroupName;
                                Package.SessionId = ResourceStringTable.GetString(126096);
                            }

                            try
                            {
                                // Close releases the WinRT operation. Failures are ignored so that
                                // cleanup cannot replace the logged outcome with an exception.
                                operation.Close();
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // Skip branch: no deployment is attempted. The log names the matched
                            // SessionKey, and quiet mode records a skip line.
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(126033) + Context.Request.GroupName +
                                ResourceStringTable.GetString(123416) + Context.DisplayName +
                                ResourceStringTable.GetString(126484) + Context.Request.SessionKey +
                                ResourceStringTable.GetString(119211),
                                EventLogEntryType.Information, ConstantTable.e(1201));
                            if (Context.IsQuiet)
                            {
                                Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(119138) +
                                    Context.Request.GroupName + ResourceStringTable.GetString(119106);
                            }
                        }
                    }

                    // The removal path. Unlike the register path, it never writes Package or
                    // InstalledName; it reports only through the log and Context.Log.
                    if (Context.Request.DisplayName == ResourceStringTable.GetString(119026) && Context.Request.GroupName != null)
                    {
                        ActivationSignal signal = new ActivationSignal();
                        NorreVik.ClientLog.WriteEntryWithId(
                            ResourceStringTable.GetString(119013) + Context.Request.GroupName +
                            ResourceStringTable.GetString(123416) + Context.DisplayName,
                            EventLogEntryType.Information, ConstantTable.e(1202));

                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();
                        IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> removal;
                        // When IsFrameworkInstalled reports true, the default removal overload is
                        // used. Otherwise the options start from a configured value, and an extra
                        // flag is added only if a runtime metadata check finds the named enum
                        // value on this system.
                        if (AppAttachManager.IsFrameworkInstalled())
                        {
                            removal = packageManager.RemovePackageAsync(Context.Request.GroupName);
                        }
                        else
                        {
                            RemovalOptions removalOptions = (RemovalOptions)ConstantTable.e(380);
                            if (ApiInformation.IsEnumNamedValuePresent(ResourceStringTable.GetString(118990), ResourceStringTable.GetString(118947)))
                            {
                                // The flags are combined with a bitwise OR, so the base option
                                // stays set.
                                removalOptions |= (RemovalOptions)ConstantTable.e(207);
                            }
                            removal = packageManager.RemovePackageAsync(Context.Request.GroupName, removalOptions);
                        }

                        // Assigning Completed after the call has started is allowed. WinRT invokes
                        // the handler at once if the operation has already finished, so the event
                        // is still set. The wait is bounded by PendingCheckDelay, and a removal that
                        // is still running afterwards is reported by the status branches below.
                        signal.Signal = new ManualResetEvent(false);
                        removal.Completed = signal.OnCompleted;
                        signal.Signal.WaitOne(StagingStateManager.PendingCheckDelay);
                        stopwatch.Stop();

                        // Removal errors are logged at Error level, while register errors use
                        // Warning.
                        if (removal.Status == AsyncStatus.Error)
                        {
                            DeploymentResult result = removal.GetResults();
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(118908) + Context.Request.GroupName +
                                ResourceStringTable.GetString(124121) + Context.DisplayName +
                                ResourceStringTable.GetString(118887) + removal.ErrorCode?.ToString() +
                                ResourceStringTable.GetString(124045) + result.ErrorText,
                                EventLogEntryType.Error, ConstantTable.e(1203));
                            if (Context.IsQuiet)
                            {
                                Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(118873) +
                                    Context.Request.GroupName + ResourceStringTable.GetString(118838) +
                                    removal.ErrorCode?.ToString() + ResourceStringTable.GetString(124045) + result.ErrorText;
                            }
                        }
                        else if (removal.Status == AsyncStatus.Canceled)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(118908) + Context.Request.GroupName +
                                ResourceStringTable.GetString(118823) + Context.DisplayName,
                                EventLogEntryType.Warning, ConstantTable.e(1204));
                        }
                        else if (removal.Status == AsyncStatus.Completed)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(118788) + Context.Request.GroupName +
                                ResourceStringTable.GetString(124787) + stopwatch.Elapsed.TotalSeconds.ToString() +
                                ResourceStringTable.GetString(126243) + Context.DisplayName,
                                EventLogEntryType.Information, ConstantTable.e(1205));
                            // The quiet-mode line for a successful removal includes the elapsed
                            // seconds from the stopwatch.
                            if (Context.IsQuiet)
                            {
                                Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(119774) +
                                    Context.Request.GroupName + ResourceStringTable.GetString(124787) +
                                    stopwatch.Elapsed.TotalSeconds.ToString();
                            }
                        }
                        else
                        {
                            // Covers a removal still running after the bounded wait, or any other
                            // status.
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(118908) + Context.Request.GroupName +
                                ResourceStringTable.GetString(124121) + Context.DisplayName,
                                EventLogEntryType.Error, ConstantTable.e(1206));
                        }

                        try
                        {
                            // As on the register path, exceptions from Close are swallowed.
                            removal.Close();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from the PackageManager calls, Status and GetResults reads
                    // and logging on both paths, and logs the exception message.
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(119729) + Context.DisplayName +
                        ResourceStringTable.GetString(119669) + Context.Request.GroupName +
                        ResourceStringTable.GetString(123404) + ex.Message,
                        EventLogEntryType.Error, ConstantTable.e(1207));
                    // On a register request, the exception message becomes the failure record only
                    // when no status branch has already created one, so a more specific record is
                    // kept.
                    if (Context.Request.DisplayName == ResourceStringTable.GetString(123575) &&
                        Context.Request.GroupName != null &&
                        Package == null)
                    {
                        Package = new UserSessionInfo();
                        Package.AccountName = Context.Request.GroupName;
                        Package.SessionId = ex.Message;
                    }
                }
            }

            /// <summary>
            /// Registers the package whose full name is in Package.AccountName, so Package must be
            /// non-null before this is called. It always uses DeploymentOptions.None, so running
            /// apps are not shut down. The quiet-mode start line written here is replaced by the
            /// outcome line on error or success.
            /// </summary>
            internal void RegisterPackage()
            {
                UpdateSignal signal = new UpdateSignal();
                PackageManager packageManager = new PackageManager();
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(116625) + Package.AccountName +
                    ResourceStringTable.GetString(116589) + Context.DisplayName,
                    EventLogEntryType.Information, ConstantTable.e(1208));
                if (Context.IsQuiet)
                {
                    Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(116518) + Package.AccountName;
                }

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation =
                    packageManager.RegisterPackageByFullNameAsync(Package.AccountName, null, DeploymentOptions.None);
                // The event is created before Completed is assigned, so the handler always has an
                // event to set, even if WinRT calls it at once for an operation that has already
                // finished.
                signal.Signal = new ManualResetEvent(false);
                operation.Completed = signal.OnCompleted;
                // The wait and its timeout handling are delegated to WaitForDeployment, which
                // receives the operation, the completion event and names for logging.
                AppAttachManager.WaitForDeployment(operation, signal.Signal, Package.AccountName, Context.DisplayName);
                stopwatch.Stop();

                // The outcome is judged only by Status after the wait. Unlike Deploy, no failure
                // branch here changes Package.
                if (operation.Status == AsyncStatus.Error)
                {
                    DeploymentResult result = operation.GetResults();
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(144102) + Package.AccountName +
                        ResourceStringTable.GetString(144056) + Context.DisplayName +
                        ResourceStringTable.GetString(142089) + operation.ErrorCode?.ToString() +
                        ResourceStringTable.GetString(141879) + StagingStateManager.DescribeDeploymentError(operation, result) +
                        ResourceStringTable.GetString(142767) + result.ErrorText,
                        EventLogEntryType.Error, ConstantTable.e(1209));
                    // Uses the same exclusion rule as the register path in Deploy: a staging event
                    // is written only for non-default requests whose error text is classified as
                    // excluded.
                    if (!Context.Request.IsDefault && StagingStateManager.IsExcludedPackage(result.ErrorText))
                    {
                        StagingStateManager.LogStageEvent(
                            Package.AccountName,
                            ResourceStringTable.GetString(142742) + Context.DisplayName,
                            StagingStateManager.DescribeDeploymentError(operation, result) + result.ErrorText);
                    }
                    if (Context.IsQuiet)
                    {
                        Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(142732) +
                            Context.Request.GroupName + ResourceStringTable.GetString(142510);
                    }
                }
                else if (operation.Status == AsyncStatus.Canceled)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(144102) + Package.AccountName +
                        ResourceStringTable.GetString(142469) + Context.DisplayName,
                        EventLogEntryType.Warning, ConstantTable.e(1210));
                }
                else if (operation.Status == AsyncStatus.Completed)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(142443) + Package.AccountName +
                        ResourceStringTable.GetString(142402) + stopwatch.Elapsed.TotalSeconds.ToString() +
                        ResourceStringTable.GetString(142399) + Context.DisplayName,
                        EventLogEntryType.Information, ConstantTable.e(1211));
                    // The only success signal to callers is InstalledName, which is set from
                    // Package.AccountName.
                    Context.InstalledName = Package.AccountName;
                    if (Context.IsQuiet)
                    {
                        Context.Log = DateTime.Now.ToString() + ResourceStringTable.GetString(142379) + Context.Request.GroupName;
                    }
                }
                else
                {
                    // Any status other than Error, Canceled or Completed, such as an operation
                    // still running after the wait, is logged as an error.
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(144102) + Package.AccountName +
                        ResourceStringTable.GetString(142351) + Context.DisplayName +
                        ResourceStringTable.GetString(143354),
                        EventLogEntryType.Error, ConstantTable.e(1212));
                }

                try
                {
                    // Closing is best effort, and exceptions are ignored, as in Deploy.
                    operation.Close();
                }
                catch
                {
                }
            }
        }
    }
}
