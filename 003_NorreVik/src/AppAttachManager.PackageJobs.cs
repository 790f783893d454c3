/*
 * Registers packages by full name through the Windows PackageManager and reports each result to
 * the client event log, either for one package (PackageWorker, PackageStatusJob) or for a list in
 * sequence (PackageBatchJob). Each register path starts RegisterPackageByFullNameAsync, waits for
 * it to finish, branches on the operation's AsyncStatus to log success, error, cancellation or
 * another state, and then closes the operation. The small signal classes connect the operation's
 * Completed callback to a ManualResetEvent that AppAttachManager.WaitForDeployment is given.
 * PackageWorkQueue holds shared lists of installed items, pending and deferred session records,
 * and exposes predicates that test a record or item against those lists through one-off filter
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        private sealed partial class PackageWorker
        {
            /// <summary>
            /// Registers Package.AccountName for the current context and records the outcome; on
            /// success it stores the name in Context.InstalledName. It returns nothing and does not
            /// throw on a failed deployment: every outcome is only logged.
            /// </summary>
            internal void Run()
            {
                InstallSignal signal = new InstallSignal();
                PackageManager packageManager = new PackageManager();
                NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(136121), Package.AccountName, ResourceStringTable.GetString(132103), Context.DisplayName), EventLogEntryType.Information, ConstantTable.GetValue(1043));
                // In quiet mode a timestamped line is also written to Context.Log at the start, on
                // error and on success, but not on cancellation or an unexpected status.
                if (Context.IsQuiet)
                {
                    Context.Log = string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(133091), Package.AccountName);
                }
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                // The call passes null for dependency URIs and DeploymentOptions.None, so only the
                // named package is registered with default behaviour.
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation = packageManager.RegisterPackageByFullNameAsync(Package.AccountName, null, DeploymentOptions.None);
                // The event must exist before Completed is attached, because
                // InstallSignal.OnCompleted sets it without a null check and WinRT may invoke the
                // handler at once if the operation has already finished.
                signal.Signal = new ManualResetEvent(false);
                operation.Completed = signal.OnCompleted;
                // WaitForDeployment receives both the operation and the event; the status checks
                // below read operation.Status afterwards, so they depend on this call returning
                // only after the operation has left its running state.
                AppAttachManager.WaitForDeployment(operation, signal.Signal, Package.AccountName, Context.DisplayName);
                stopwatch.Stop();
                // Branch order is Error, Canceled, Completed, then anything else; the final branch
                // catches a status that is none of these, such as Started.
                if (operation.Status == AsyncStatus.Error)
                {
                    // ErrorCode is an Exception and may be null, so the null-conditional ToString
                    // puts null into the message, which Concat treats as an empty piece.
                    DeploymentResult result = operation.GetResults();
                    Exception errorCode = operation.ErrorCode;
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(new string[]
                    {
                        ResourceStringTable.GetString(132998),
                        Package.AccountName,
                        ResourceStringTable.GetString(132845),
                        Context.DisplayName,
                        ResourceStringTable.GetString(132833),
                        errorCode?.ToString(),
                        ResourceStringTable.GetString(132749),
                        StagingStateManager.DescribeDeploymentError(operation, result),
                        ResourceStringTable.GetString(132751),
                        result.ErrorText
                    }), EventLogEntryType.Error, ConstantTable.GetValue(1040));
                    // The excluded-package check and stage event are skipped when the request is a
                    // retry, so a retry never writes a second stage event for the same failure.
                    if (!Context.Request.IsRetry)
                    {
                        // Whether a failure counts as excluded is decided from the deployment's
                        // ErrorText alone; the stage event then records the package name, the
                        // display name and the described error followed by that text.
                        if (StagingStateManager.IsExcludedPackage(result.ErrorText))
                        {
                            StagingStateManager.LogStageEvent(Package.AccountName, string.Concat(ResourceStringTable.GetString(132726), Context.DisplayName), string.Concat(StagingStateManager.DescribeDeploymentError(operation, result), result.ErrorText));
                        }
                    }
                    if (Context.IsQuiet)
                    {
                        Context.Log = string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(132716), Context.Request.UserName, ResourceStringTable.GetString(132666));
                    }
                }
                else if (operation.Status == AsyncStatus.Canceled)
                {
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(132998), Package.AccountName, ResourceStringTable.GetString(132630), Context.DisplayName), EventLogEntryType.Warning, ConstantTable.GetValue(1213));
                }
                else if (operation.Status == AsyncStatus.Completed)
                {
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(new string[]
                    {
                        ResourceStringTable.GetString(133620),
                        Package.AccountName,
                        ResourceStringTable.GetString(133565),
                        stopwatch.Elapsed.TotalSeconds.ToString(),
                        ResourceStringTable.GetString(133391),
                        Context.DisplayName
                    }), EventLogEntryType.Information, ConstantTable.GetValue(1045));
                    // InstalledName is set only here, so callers can treat a non-empty value as
                    // proof that registration completed.
                    Context.InstalledName = Package.AccountName;
                    if (Context.IsQuiet)
                    {
                        Context.Log = string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(133371), Context.Request.UserName);
                    }
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(132998), Package.AccountName, ResourceStringTable.GetString(133343), Context.DisplayName, ResourceStringTable.GetString(133322)), EventLogEntryType.Error, ConstantTable.GetValue(1214));
                }
                // Close runs whatever the status, and any exception it throws is swallowed so
                // cleanup never turns a logged outcome into a thrown one.
                try
                {
                    operation.Close();
                }
                catch
                {
                }
                operation = null;
            }
        }

        /// <summary>
        /// ActivationSignal, UpdateSignal, InstallSignal and InstallCompletionSignal share the same
        /// shape: an event plus a Completed handler that sets it.
        /// </summary>
        private sealed class ActivationSignal
        {
            public ManualResetEvent Signal;

            /// <summary>
            /// Both arguments are ignored; the handler only wakes the waiter, which then reads the
            /// status from the operation itself.
            /// </summary>
            internal void OnCompleted(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, AsyncStatus status)
            {
                Signal.Set();
            }
        }

        private sealed class UpdateSignal
        {
            public ManualResetEvent Signal;

            internal void OnCompleted(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, AsyncStatus status)
            {
                Signal.Set();
            }
        }

        private sealed class InstallSignal
        {
            public ManualResetEvent Signal;

            internal void OnCompleted(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, AsyncStatus status)
            {
                Signal.Set();
            }
        }

        /// <summary>
        /// Registers one package with a bounded wait instead of the shared WaitForDeployment
        /// helper; Succeeded starts false and is set to true only when the operation ends
        /// Completed.
        /// </summary>
        private sealed class PackageStatusJob
        {
            public string FullPackageName;
            public string DisplayName;
            public bool Succeeded;

            internal void Execute()
            {
                PackageManager packageManager = new PackageManager();
                NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(124418), FullPackageName, ResourceStringTable.GetString(125407), DisplayName), EventLogEntryType.Information, ConstantTable.GetValue(1215));
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation = packageManager.RegisterPackageByFullNameAsync(FullPackageName, null, DeploymentOptions.None);
                // DeploymentWaiter wraps the operation so the wait can end on a timeout or a
                // cancel request instead of waiting indefinitely.
                DeploymentWaiter waiter = new DeploymentWaiter(operation);
                // A WaitOrCancel result of 1, or a pending cancel request, only adds a warning
                // that quotes PendingCheckDelay in minutes; execution still falls through to the
                // status checks below. With a 5-minute delay the message embeds "5".
                if ((int)waiter.WaitOrCancel(StagingStateManager.PendingCheckDelay) == 1 || waiter.IsCancelRequested)
                {
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(new string[]
                    {
                        ResourceStringTable.GetString(125395),
                        FullPackageName,
                        ResourceStringTable.GetString(125358),
                        DisplayName,
                        ResourceStringTable.GetString(178726),
                        StagingStateManager.PendingCheckDelay.TotalMinutes.ToString(),
                        ResourceStringTable.GetString(178696)
                    }), EventLogEntryType.Warning, ConstantTable.GetValue(1039));
                }
                stopwatch.Stop();
                // After a timed-out wait the status can still be Started; that case reaches the
                // last branch, which logs the status name as an error.
                if (operation.Status == AsyncStatus.Completed)
                {
                    Succeeded = true;
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(new string[]
                    {
                        ResourceStringTable.GetString(179654),
                        FullPackageName,
                        ResourceStringTable.GetString(174469),
                        stopwatch.Elapsed.TotalSeconds.ToString(),
                        ResourceStringTable.GetString(174466),
                        DisplayName
                    }), EventLogEntryType.Information, ConstantTable.GetValue(1215));
                }
                else if (operation.Status == AsyncStatus.Error)
                {
                    DeploymentResult result = operation.GetResults();
                    Exception errorCode = operation.ErrorCode;
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(new string[]
                    {
                        ResourceStringTable.GetString(174446),
                        FullPackageName,
                        ResourceStringTable.GetString(174410),
                        DisplayName,
                        ResourceStringTable.GetString(174388),
                        errorCode?.ToString(),
                        ResourceStringTable.GetString(174391),
                        StagingStateManager.DescribeDeploymentError(operation, result),
                        ResourceStringTable.GetString(174385),
                        result.ErrorText
                    }), EventLogEntryType.Error, ConstantTable.GetValue(1040));
                    // Unlike PackageWorker.Run, this path has no retry condition, so an excluded
                    // failure always writes a stage event.
                    if (StagingStateManager.IsExcludedPackage(result.ErrorText))
                    {
                        StagingStateManager.LogStageEvent(FullPackageName, string.Concat(ResourceStringTable.GetString(174360), DisplayName, ResourceStringTable.GetString(174358)), string.Concat(StagingStateManager.DescribeDeploymentError(operation, result), result.ErrorText));
                    }
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(new string[]
                    {
                        ResourceStringTable.GetString(174446),
                        FullPackageName,
                        ResourceStringTable.GetString(125358),
                        DisplayName,
                        ResourceStringTable.GetString(175023),
                        operation.Status.ToString()
                    }), EventLogEntryType.Error, ConstantTable.GetValue(1040));
                }
                // Close is skipped while the operation is still Started, so a timed-out
                // registration is left running rather than closed under it.
                if (operation.Status != AsyncStatus.Started)
                {
                    try
                    {
                        operation.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Registers each name in PackageNames in order with the same PackageManager and keeps
        /// going after a failure. Succeeded reflects only the latest package; RetryCount counts
        /// failed packages and is never reset here. With three names where only the second fails,
        /// RetryCount grows by one and Succeeded ends true. An empty list leaves every field
        /// untouched.
        /// </summary>
        private sealed class PackageBatchJob
        {
            public List<string> PackageNames;
            /// <summary>
            /// Timer is supplied by the caller and must be set before Execute; it is restarted for
            /// each package, so its elapsed time covers only the package being logged.
            /// </summary>
            public Stopwatch Timer;
            public bool Succeeded;
            /// <summary>
            /// FailureMessage is assigned only on failure and not cleared on success, so after the
            /// loop it holds the text of the latest failure, if there was one.
            /// </summary>
            public string FailureMessage;
            public int RetryCount;

            internal void Execute()
            {
                PackageManager packageManager = new PackageManager();
                foreach (string packageName in PackageNames)
                {
                    // The identity passed to the log and to WaitForDeployment is the current
                    // Windows account, because this job has no context display name.
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(125676), packageName, ResourceStringTable.GetString(125611), WindowsIdentity.GetCurrent().Name), EventLogEntryType.Information, ConstantTable.GetValue(1216));
                    Timer.Restart();
                    // A fresh signal and event are made for every package so the handler of one
                    // operation cannot release the wait for the next.
                    InstallCompletionSignal signal = new InstallCompletionSignal();
                    signal.Signal = new ManualResetEvent(false);
                    IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation = packageManager.RegisterPackageByFullNameAsync(packageName, null, DeploymentOptions.None);
                    operation.Completed = signal.OnCompleted;
                    AppAttachManager.WaitForDeployment(operation, signal.Signal, packageName, WindowsIdentity.GetCurrent().Name);
                    Timer.Stop();
                    if (operation.Status == AsyncStatus.Error)
                    {
                        Succeeded = false;
                        DeploymentResult result = operation.GetResults();
                        Exception errorCode = operation.ErrorCode;
                        // The failure text joins the error code, the described deployment error
                        // and ErrorText, with resource separators between them; it is reused in
                        // the warning logged further down.
                        FailureMessage = string.Concat(new string[]
                        {
                            errorCode?.ToString(),
                            ResourceStringTable.GetString(143490),
                            StagingStateManager.DescribeDeploymentError(operation, result),
                            ResourceStringTable.GetString(144345),
                            result.ErrorText
                        });
                        if (StagingStateManager.IsExcludedPackage(result.ErrorText))
                        {
                            StagingStateManager.LogStageEvent(packageName, ResourceStringTable.GetString(144320), string.Concat(StagingStateManager.DescribeDeploymentError(operation, result), result.ErrorText));
                        }
                    }
                    else if (operation.Status == AsyncStatus.Canceled)
                    {
                        Succeeded = false;
                        FailureMessage = string.Concat(ResourceStringTable.GetString(144275), packageName, ResourceStringTable.GetString(144238));
                    }
                    else if (operation.Status == AsyncStatus.Completed)
                    {
                        Succeeded = true;
                    }
                    else
                    {
                        // Any status other than Error, Canceled or Completed is treated as a
                        // failure with its own message.
                        Succeeded = false;
                        FailureMessage = string.Concat(ResourceStringTable.GetString(144275), packageName, ResourceStringTable.GetString(144218));
                    }
                    try
                    {
                        operation.Close();
                    }
                    catch
                    {
                    }
                    // The result is logged after Close, so the success or warning entry appears
                    // even if closing failed silently.
                    if (Succeeded)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(string.Concat(new string[]
                        {
                            ResourceStringTable.GetString(144180),
                            packageName,
                            ResourceStringTable.GetString(144135),
                            Timer.Elapsed.TotalSeconds.ToString(),
                            ResourceStringTable.GetString(144124)
                        }), EventLogEntryType.Information, ConstantTable.GetValue(1217));
                    }
                    else
                    {
                        RetryCount++;
                        NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(144044), packageName, ResourceStringTable.GetString(144832), FailureMessage), EventLogEntryType.Warning, ConstantTable.GetValue(1218));
                    }
                    operation = null;
                }
                packageManager = null;
            }
        }

        private sealed class InstallCompletionSignal
        {
            public ManualResetEvent Signal;

            internal void OnCompleted(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, AsyncStatus status)
            {
                Signal.Set();
            }
        }

        /// <summary>
        /// Carries the per-pass flags that PackageWorkQueue passes to SettingsSync and its
        /// predicates; Invoke itself uses only IsFirstPass.
        /// </summary>
        private sealed class DeferredAction
        {
            public bool IsDeferred;
            public string TargetName;
            public int Attempts;
            public bool IsFirstPass;
            public bool IsSilent;

            internal void Invoke()
            {
                AppAttachManager.SetEnabledState(IsFirstPass);
            }
        }

        /// <summary>
        /// Holds the policy context, setting assignments and the lists the predicates search. The
        /// lists and DeferredState must be set before any member is called, since none of them is
        /// null-checked.
        /// </summary>
        private sealed class PackageWorkQueue
        {
            public SessionRequest PolicyContext;
            public List<UserSettingAssignment> Assignments;
            public List<Item> InstalledItems;
            public List<SessionRecord> PendingItems;
            public List<SessionRecord> DeferredItems;
            public DeferredAction DeferredState;

            /// <summary>
            /// Applies setting assignments for DeferredState.TargetName. For a deferred pass it
            /// also writes a timestamped log line before and a lookup result after. Any exception,
            /// including one from those log calls, is caught and written to the main log with its
            /// message, so this method never throws.
            /// </summary>
            internal void ProcessQueue()
            {
                try
                {
                    if (DeferredState.IsDeferred)
                    {
                        AppAttachManager.WriteLog(DeferredState.TargetName, DateTime.Now.ToString() + ResourceStringTable.GetString(145027));
                    }
                    SettingsSync.ApplySettings(DeferredState.TargetName, DeferredState.Attempts, PolicyContext, Assignments, DeferredState.IsDeferred, DeferredState.IsFirstPass, DeferredState.IsSilent);
                    if (DeferredState.IsDeferred)
                    {
                        AppAttachManager.LogLookupResult(DeferredState.TargetName);
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(144986) + DeferredState.TargetName + ResourceStringTable.GetString(144910) + ex.Message, EventLogEntryType.Error, ConstantTable.GetValue(670));
                }
            }

            /// <summary>
            /// Returns false when no installed item matches the record by type and version. On a
            /// match it returns true, except that in non-silent mode a record with one specific
            /// Title and Schedule pair returns true only if it has not already been applied for
            /// this session's attempt count.
            /// </summary>
            internal bool ShouldInstall(SessionRecord record)
            {
                ItemFilter filter = new ItemFilter();
                filter.TargetRecord = record;
                if (InstalledItems.Any(filter.MatchesTypeVersion))
                {
                    if (!DeferredState.IsSilent && filter.TargetRecord.Title == ResourceStringTable.GetString(145767) && filter.TargetRecord.Schedule == ResourceStringTable.GetString(145756))
                    {
                        return !AppAttachManager.IsAppliedForSession(DeferredState.Attempts, filter.TargetRecord);
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Returns true only when no installed item of the matching type has an
            /// AppvItemVersionId equal to the record's Path.
            /// </summary>
            internal bool HasInstalledMatch(SessionRecord record)
            {
                VersionMatchFilter filter = new VersionMatchFilter();
                filter.Target = record;
                return !InstalledItems.Any(filter.Matches);
            }

            /// <summary>
            /// True when an installed MSIX item has the record's full package name in Notes and
            /// IsPackageBroken reports that package as not broken.
            /// </summary>
            internal bool IsProvisioned(SessionRecord record)
            {
                PackageNameFilter filter = new PackageNameFilter();
                filter.Target = record;
                if (InstalledItems.Any(filter.Matches))
                {
                    return !AppAttachManager.IsPackageBroken(filter.Target);
                }
                return false;
            }

            /// <summary>
            /// Only unlocked records with one specific Title and Label are considered; for those,
            /// the result is whether any installed item passes FamilyMatchFilter.
            /// </summary>
            internal bool IsEligibleForUpdate(SessionRecord record)
            {
                FamilyMatchFilter filter = new FamilyMatchFilter();
                filter.Target = record;
                if (filter.Target.Title == ResourceStringTable.GetString(145748) && filter.Target.Label == ResourceStringTable.GetString(145720) && !filter.Target.IsLocked)
                {
                    return InstalledItems.Any(filter.Matches);
                }
                return false;
            }

            /// <summary>
            /// Returns true only when no installed MSIX item has a full package name equal to the
            /// record's Notes, compared ignoring case.
            /// </summary>
            internal bool HasMatchingPackage(SessionRecord record)
            {
                ExactFullNameFilter filter = new ExactFullNameFilter();
                filter.Target = record;
                return !InstalledItems.Any(filter.Matches);
            }

            internal bool HasAnyTarget(Item item)
            {
                ItemIdFilter filter = new ItemIdFilter();
                filter.TargetItem = item;
                return PendingItems.Any(filter.MatchesRecord);
            }

            internal bool HasAnyPrerequisite(Item item)
            {
                ItemPrerequisiteLookup filter = new ItemPrerequisiteLookup();
                filter.TargetItem = item;
                return PendingItems.Any(filter.MatchesPackageName);
            }

            /// <summary>
            /// The item's own Typeis and MsixItemType must match first; otherwise the pending list
            /// is not searched and the result is false.
            /// </summary>
            internal bool HasAnyMsixPending(Item item)
            {
                MsixItemFilter filter = new MsixItemFilter();
                filter.TargetItem = item;
                if (filter.TargetItem.Typeis == ResourceStringTable.GetString(146364) && filter.TargetItem.MsixItemType == ResourceStringTable.GetString(146780))
                {
                    return PendingItems.Any(filter.MatchesFullName);
                }
                return false;
            }

            /// <summary>
            /// Passes the deferred records with the current attempt count and target name on to
            /// DeploymentRunner.RunEntries.
            /// </summary>
            internal void FlushDeferred()
            {
                DeploymentRunner.RunEntries(DeferredItems, DeferredState.Attempts, DeferredState.TargetName);
            }
        }

        private sealed class VersionMatchFilter
        {
            public SessionRecord Target;

            /// <summary>
            /// Items whose Typeis differs never match, whatever their version id; for the rest,
            /// AppvItemVersionId is compared with Target.Path ignoring case.
            /// </summary>
            internal bool Matches(Item item)
            {
                if (item.Typeis == ResourceStringTable.GetString(117560))
                {
                    return string.Equals(item.AppvItemVersionId, Target.Path, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class PackageNameMatchFilter
        {
            public Item Package;

            /// <summary>
            /// Matches only records with the given Title and Label that are marked IsRequired,
            /// comparing Notes with the item's full package name ignoring case.
            /// </summary>
            internal bool Matches(SessionRecord record)
            {
                if (record.Title == ResourceStringTable.GetString(117492) && record.Label == ResourceStringTable.GetString(117408) && record.IsRequired)
                {
                    return string.Equals(record.Notes, Package.MsixItemFullPackageName, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class PackageNameFilter
        {
            public SessionRecord Target;

            /// <summary>
            /// Same full-name comparison as ExactFullNameFilter, except that the type and kind
            /// checks use different resource entries.
            /// </summary>
            internal bool Matches(Item item)
            {
                if (item.Typeis == ResourceStringTable.GetString(117345) && item.MsixItemType == ResourceStringTable.GetString(117301))
                {
                    return string.Equals(item.MsixItemFullPackageName, Target.Notes, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class FamilyMatchFilter
        {
            public SessionRecord Target;

            internal bool Matches(Item item)
            {
                if (item.Typeis == ResourceStringTable.GetString(118227) && item.MsixItemType == ResourceStringTable.GetString(118216))
                {
                    // The family comparison between the item's full name and the record's Notes is
                    // left wholly to AppControlDeployer.AppSettings.
                    return AppControlDeployer.AppSettings(item.MsixItemFullPackageName, Target.Notes);
                }
                return false;
            }
        }

        private sealed class ExactFullNameFilter
        {
            public SessionRecord Target;

            /// <summary>
            /// Null full names are allowed here: string.Equals returns true only when both sides
            /// are null or equal ignoring case.
            /// </summary>
            internal bool Matches(Item item)
            {
                if (item.Typeis == ResourceStringTable.GetString(117356) && item.MsixItemType == ResourceStringTable.GetString(117353))
                {
                    return string.Equals(item.MsixItemFullPackageName, Target.Notes, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }
    }
}
