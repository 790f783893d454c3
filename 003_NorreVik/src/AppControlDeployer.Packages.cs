/*
 * Removes Modern App (Appx) packages and reads which ones are installed. GetPackageFullName builds
 * a PowerShell script from resource strings, the adapter name and a package name, then reshapes
 * the first result into a full name. RemovePackageIfPresent takes a per-package staging claim from
 * StagingStateManager and then calls RemoveDeployedPackage. That method drives the WinRT
 * PackageManager with a timeout, makes a second attempt if the package is still found, and clears
 * staging records once it is gone; operations that time out go to WaitForDeployment, which
 * attaches a deferred cleanup. RunPendingPackageCleanup works through a pending-list file with the
 * shared ForceRefresh flag held as a re-entry guard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace NorreVik
{
    static partial class AppControlDeployer
    {
        /// <summary>
        /// Get the full name of a Modern App
        /// </summary>
        /// <param name="packageName">Name of the Modern App</param>
        /// <returns>Full name of the Modern App</returns>
        internal static string GetPackageFullName(string packageName)
        {
            Collection<PSObject> results;
            String trimmedName;
            // fullName stays null unless the first result passes the prefix check, and
            // RunPendingPackageCleanup uses that null to mean the package was not found.
            String fullName = null;
            try
            {
                using (PowerShell powerShell = PowerShell.Create())
                {
                    // The script text is built by plain concatenation: resource string 199727,
                    // ServiceBootstrap.AdapterName, resource string 199714, packageName, then
                    // resource string 199708.
                    powerShell.AddScript(ResourceStringTable.GetString(199727) + ServiceBootstrap.AdapterName + ResourceStringTable.GetString(199714) + packageName + ResourceStringTable.GetString(199708));

                    results = powerShell.Invoke();
                    // Only the first result object is examined; any further results are ignored.
                    if (results.Count > 0)
                    {
                        if (results.First().ToString() == null)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(200681) + packageName, EventLogEntryType.Warning, 594);
                        }
                        else
                        {
                            string firstResult = results.First().ToString();

                            // The prefix test ignores case; a first result without the prefix
                            // leaves fullName null even though results came back.
                            if (firstResult.StartsWith(ResourceStringTable.GetString(200693), StringComparison.OrdinalIgnoreCase))
                            {
                                // Example with placeholders: without the separator (string 199714)
                                // the result is prefix 200684 plus the whole first result; with
                                // it, "A<sep>B<sep>C" keeps only "A" and re-appends the separator,
                                // giving prefix + "A<sep>".
                                if (!firstResult.Contains(ResourceStringTable.GetString(199714))) fullName = ResourceStringTable.GetString(200684) + firstResult;
                                else
                                {
                                    string[] separators = new string[1] { ResourceStringTable.GetString(199714) };
                                    trimmedName = firstResult.Split(separators, StringSplitOptions.None)[0];
                                    fullName = ResourceStringTable.GetString(200684) + trimmedName + ResourceStringTable.GetString(199714);
                                }
                            }
                        }
                    }

                    // Script errors are logged as warnings (id 595) but do not clear fullName, so
                    // a value can be returned even when errors were reported.
                    if (powerShell.HadErrors)
                    {
                        foreach (ErrorRecord error in powerShell.Streams.Error)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(200628) + packageName + ResourceStringTable.GetString(200573) + error.ToString(), EventLogEntryType.Warning, 595);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, and the caller gets whatever fullName
                // held at that point, normally null.
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(200497) + packageName + ResourceStringTable.GetString(200440) + ex.Message.ToString(), EventLogEntryType.Error, 596);
            }

            return fullName;
        }

        /// <summary>
        /// Remove an Appx Package
        /// </summary>
        /// <param name="packageName">Name of the package</param>
        internal static Boolean RemovePackageIfPresent(string packageName, Boolean skipStaging = false, Boolean waitForStaging = false)
        {
            // started records whether this call owns the staging claim; only an owned claim is
            // released in the finally block.
            Boolean started = false;

            if (!skipStaging)
            {
                // A false result means another operation currently holds the package; with
                // waitForStaging there is exactly one wait followed by one more TryBegin, with no
                // further retries.
                started = StagingStateManager.TryBegin(packageName, ResourceStringTable.GetString(200360));

                if (!started)
                {
                    if (waitForStaging)
                    {
                        StagingStateManager.WaitUntilNotStaging(packageName, StagingStateManager.RefreshInterval);
                        started = StagingStateManager.TryBegin(packageName, ResourceStringTable.GetString(200360));
                    }
                }

                // With staging enabled and no claim obtained, nothing is removed and false is
                // returned after a warning (id 597).
                if (!started)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(200359) + packageName + ResourceStringTable.GetString(200324), EventLogEntryType.Warning, 597);
                    return false;
                }
            }
            try
            {
                // When skipStaging is true the removal runs without a claim, and Complete is not
                // called afterwards.
                return RemoveDeployedPackage(packageName);
            }
            finally
            {
                // The finally block releases the claim even if RemoveDeployedPackage throws.
                if (started) StagingStateManager.Complete(packageName);
            }
        }

        // This zone is using the WinRT API to remove Appx Package (Modern App, Windows Apps).
        #region

        /// <summary>
        /// Remove an Appx Package
        /// </summary>
        /// <param name="packageName">Package full name</param>
        private static Boolean RemoveDeployedPackage(string packageName)
        {
            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> removeOperation;
            DeploymentWaiter removeWaiter;
            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> retryOperation;
            DeploymentWaiter retryWaiter;

            // A single PackageManager serves both removal attempts and the FindPackage checks that
            // follow them.
            PackageManager packageManager = new PackageManager();

            // Action 1 (for user)
            removeOperation = packageManager.RemovePackageAsync(packageName, RemovalOptions.None);
            // WaitOrCancel blocks for at most StagingStateManager.OperationTimeout.
            removeWaiter = new DeploymentWaiter(removeOperation);

            // On timeout the operation is not closed here; it is handed to WaitForDeployment for
            // deferred cleanup, and false is returned without the second attempt or the registry
            // clearing.
            if (removeWaiter.WaitOrCancel(StagingStateManager.OperationTimeout) == WaitResult.TimedOut)
            {
                WaitForDeployment(packageName, removeWaiter, removeOperation, ResourceStringTable.GetString(225765));
                return false;
            }

            if (removeOperation.Status == AsyncStatus.Error)
            {
                // GetResults is read only in the Error branch, to supply ErrorText and the input
                // to DescribeDeploymentError; ErrorCode is null-checked before ToString.
                DeploymentResult result = removeOperation.GetResults();
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225757) + packageName +
                      ResourceStringTable.GetString(225713) + (removeOperation.ErrorCode == null ? null : removeOperation.ErrorCode.ToString()) + ResourceStringTable.GetString(225706) + StagingStateManager.DescribeDeploymentError(removeOperation, result) + ResourceStringTable.GetString(225700) + result.ErrorText, EventLogEntryType.Error, 599);
            }
            else if (removeOperation.Status == AsyncStatus.Canceled && removeWaiter.IsCancelRequested)
            {
                // A cancellation that the waiter itself requested is reported with the timeout in
                // minutes and returns false, skipping the second attempt. A cancellation without
                // such a request is only logged and the method continues.
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225683) + packageName +
                      ResourceStringTable.GetString(225649) + StagingStateManager.OperationTimeout.TotalMinutes.ToString() +
                      ResourceStringTable.GetString(225627), EventLogEntryType.Warning, 600);
                try { removeOperation.Close(); } catch { }
                return false;
            }
            else if (removeOperation.Status == AsyncStatus.Canceled)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225683) + packageName +
                          ResourceStringTable.GetString(225595), EventLogEntryType.Warning, 601);
            }
            else if (removeOperation.Status == AsyncStatus.Completed)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225574) + packageName, EventLogEntryType.Information, 602);
            }
            else
            {
                // Any other status is logged as a warning and the flow continues to the second
                // attempt.
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225683) + packageName + ResourceStringTable.GetString(225538), EventLogEntryType.Warning, 603);
            }

            // Close failures are swallowed so they cannot prevent the presence check and retry.
            try { removeOperation.Close(); } catch { }

            // Action 2 (for user)
            if (packageManager.FindPackage(packageName) != null)
            {
                // Reached only when FindPackage still returns the package after the first attempt;
                // the retry uses the overload without RemovalOptions.
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225531) + packageName, EventLogEntryType.Information, 604);
                retryOperation = packageManager.RemovePackageAsync(packageName);
                retryWaiter = new DeploymentWaiter(retryOperation);

                // A timeout is handled as in the first attempt, with its own operation label
                // passed to WaitForDeployment.
                if (retryWaiter.WaitOrCancel(StagingStateManager.OperationTimeout) == WaitResult.TimedOut)
                {
                    WaitForDeployment(packageName, retryWaiter, retryOperation, ResourceStringTable.GetString(225446));
                    return false;
                }

                // The retry's error log omits DescribeDeploymentError. Its Canceled branch does
                // not check IsCancelRequested, so a cancelled retry continues to the final check
                // and returns true.
                if (retryOperation.Status == AsyncStatus.Error)
                {
                    DeploymentResult retryResult = retryOperation.GetResults();
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225416) + packageName +
                          ResourceStringTable.GetString(225713) + (retryOperation.ErrorCode == null ? null : retryOperation.ErrorCode.ToString()) + ResourceStringTable.GetString(225358) + retryResult.ErrorText, EventLogEntryType.Error, 605);
                }
                else if (retryOperation.Status == AsyncStatus.Canceled)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225683) + packageName +
                          ResourceStringTable.GetString(225595), EventLogEntryType.Warning, 606);
                }
                else if (retryOperation.Status == AsyncStatus.Completed)
                {
                    // Shares event id 602 with the first attempt's success message.
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225334) + packageName, EventLogEntryType.Information, 602);
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225309) + packageName + ResourceStringTable.GetString(225538), EventLogEntryType.Warning, 607);
                }

                try { retryOperation.Close(); } catch { }
            }

            // Staging state is cleared only when the package is no longer found. The method
            // returns true whenever neither wait timed out and the first attempt was not cancelled
            // on request, even if the package is still present.
            if (packageManager.FindPackage(packageName) == null)
            {
                StagingStateManager.ClearReported(packageName);
                StagingStateManager.ClearStageInRegistry(packageName);
            }

            // End
            return true;
        }

        /// <summary>
        /// Register the cleanup of an operation that did not finish in time
        /// </summary>
        /// <param name="packageName">Name of the package</param>
        /// <param name="waiter">Waiter of the operation</param>
        private static void WaitForDeployment(string packageName, DeploymentWaiter waiter, IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, string operationName)
        {
            // The cleanup object gets operationName in PackageName and packageName in InstallPath;
            // the log line and RecordAttempt read those fields back, so RecordAttempt receives
            // packageName.
            var cleanup = new DeploymentCleanup();

            cleanup.PackageName = operationName;
            cleanup.InstallPath = packageName;
            cleanup.Operation = operation;

            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(226183) + cleanup.PackageName + ResourceStringTable.GetString(226164) + cleanup.InstallPath + ResourceStringTable.GetString(226150) + StagingStateManager.OperationTimeout.TotalMinutes.ToString() + ResourceStringTable.GetString(226120), EventLogEntryType.Warning, 600);

            // The attempt is recorded before the callback is attached.
            StagingStateManager.RecordAttempt(cleanup.InstallPath);

            // Cleanup runs when the waiter reports that the outstanding operation has finished,
            // after this method and its caller have already returned false.
            waiter.SetCompletedCallback(new Action(cleanup.Cleanup));
        }
        #endregion

        /// <summary>
        /// Return all package family name registered in the registry (Modern App)
        /// </summary>
        /// <returns>Modern Apps in a list</returns>
        internal static List<KeyValueEntry> GetInstalledPackages()
        {
            Collection<PSObject> results;
            // The list is returned empty rather than null when there is no output, when an error
            // is logged or when an exception is caught.
            List<KeyValueEntry> packages = new List<KeyValueEntry>();

            try
            {
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.AddScript(ResourceStringTable.GetString(226018));

                    results = powerShell.Invoke();
                    if (results.Count > 0)
                    {
                        foreach (PSObject result in results)
                        {
                            // Objects missing a value for either member are skipped. Key comes
                            // from member 225941 and Value from member 225928, and duplicate keys
                            // are kept as separate entries.
                            if (result.Members[ResourceStringTable.GetString(225941)].Value != null && result.Members[ResourceStringTable.GetString(225928)].Value != null)
                            {
                                KeyValueEntry entry = new KeyValueEntry();
                                entry.Key = result.Members[ResourceStringTable.GetString(225941)].Value.ToString();
                                entry.Value = result.Members[ResourceStringTable.GetString(225928)].Value.ToString();
                                packages.Add(entry);
                            }
                        }
                    }

                    // Script errors are logged per record (id 608), and the entries collected so
                    // far are still returned.
                    if (powerShell.HadErrors)
                    {
                        foreach (ErrorRecord error in powerShell.Streams.Error)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225921) + error.ToString(), EventLogEntryType.Warning, 608);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(225874) + ex.Message, EventLogEntryType.Warning, 609);
            }

            return packages;
        }

        /// <summary>
        /// Remove the packages waiting in the pending list
        /// </summary>
        internal static void RunPendingPackageCleanup()
        {
            String fullName;

            // ForceRefresh acts as a re-entry guard: while a run holds it, any other call logs
            // warning 616 and does nothing.
            if (!ForceRefresh)
            {
                ForceRefresh = true;

                try
                {
                    string pendingFile = ResourceStringTable.GetString(226745);

                    if (File.Exists(pendingFile))
                    {
                        // Each line of the pending file is treated as one package name, empty
                        // lines included.
                        foreach (String packageName in File.ReadLines(pendingFile))
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(226674) + packageName, EventLogEntryType.Information, 610);

                            // Search the store
                            fullName = GetPackageFullName(packageName);

                            // When a full name was found, ExecuteWithLogon runs only if the
                            // removal, which waits for any staging in progress, returned true.
                            if (fullName != null)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(227019) + packageName + ResourceStringTable.GetString(226998), EventLogEntryType.Information, 611);

                                if (RemovePackageIfPresent(packageName, false, true))
                                    ExecuteWithLogon(fullName, packageName);
                            }
                            else
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(227019) + packageName + ResourceStringTable.GetString(226901), EventLogEntryType.Information, 612);

                                // When no full name was found, the removal result is ignored, and
                                // the app's directory under ServiceFileManager.DataDirectory is
                                // deleted if it exists.
                                RemovePackageIfPresent(packageName, false, true);

                                if (Directory.Exists(ServiceFileManager.DataDirectory + ResourceStringTable.GetString(226876) + packageName))
                                    DeleteAppDirectory(packageName);
                            }
                        }
                        // The pending file is deleted only after every line has been handled; an
                        // exception mid-loop jumps to the catch and leaves the file for the next
                        // run.
                        File.Delete(pendingFile);
                    }
                    else
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(226875), EventLogEntryType.Warning, 613);
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(227795) + ex.Message, EventLogEntryType.Warning, 614);
                }

                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(227684), EventLogEntryType.Information, 615);

                // The guard is reset after the catch block, so an exception inside the try does
                // not leave ForceRefresh stuck at true.
                ForceRefresh = false;
            }
            else
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(227617), EventLogEntryType.Warning, 616);
            }
        }

        /// <summary>
        /// A pass-through whose argument order differs from the callee's, where sourceName comes
        /// before excludedNames.
        /// </summary>
        internal static IEnumerable<string> ReadPackageNames(string initialPath, string searchPattern, List<string> excludedNames, string sourceName)
        {
            return EnumerateFilesRecursive(initialPath, searchPattern, sourceName, excludedNames);
        }

        /// <summary>
        /// Returns the ValidatePathsAsync task without awaiting it, so callers must await the
        /// result to observe completion or exceptions.
        /// </summary>
        internal static Task ApplyPackagesAsync(bool isVerbose)
        {
            return ValidatePathsAsync(isVerbose);
        }
    }
}
