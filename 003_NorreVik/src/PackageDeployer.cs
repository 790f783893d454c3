/*
 * Deploys, updates, repairs and cleans up Windows app packages through PackageManager, choosing
 * the path from the health state that StagingStateManager.GetHealth reports. RunDeploymentFlow
 * dispatches on that state: Blocked is only logged, Broken goes to ApplyWithCleanup (remove, then
 * redeploy), Installed goes to ApplyPackageUpdate (stage missing dependencies), and any other
 * state gets a fresh deploy. Package work runs through RunWithImpersonation. StagingStateManager
 * is the shared state: a successful TryBegin is always paired with Complete in a finally, and
 * CheckBackoff is paired with SetBlocked, which records the outcome for later retries.
 * CleanupStagedPackages and RepairPackage only remove packages found Broken and never redeploy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using NorreVik.Nimp;

namespace NorreVik
{
    internal static class PackageDeployer
    {
        /// <summary>
        /// Returns false for Blocked. Broken and Installed hand off to the other entry points.
        /// Every remaining state falls through to a fresh deploy of the file resolved from the
        /// profile and relative path. Only this call passes true as GetHealth's last argument.
        /// </summary>
        internal static bool RunDeploymentFlow(string packageName, string profileName, string relativePath, bool runDirect, bool force)
        {
            PackageHealthInfo health = StagingStateManager.GetHealth(packageName, true, force, true);

            switch (health.State)
            {
                case MsixHealthState.Blocked:
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(43031) + packageName + ResourceStringTable.GetString(43989) + health.Source + ResourceStringTable.GetString(43961),
                        EventLogEntryType.Warning, ConstantTable.GetValue(658));
                    return false;
                case MsixHealthState.Broken:
                    // health.Source becomes the version parameter of ApplyWithCleanup, which only
                    // uses it in log messages.
                    return ApplyWithCleanup(packageName, profileName, relativePath, runDirect, force, health.Source);
                case MsixHealthState.Installed:
                    return ApplyPackageUpdate(packageName, profileName, relativePath, runDirect, force);
            }

            // success is captured by the local function. If the impersonated logon fails,
            // RunWithImpersonation logs the error without running the action, so success stays
            // false.
            bool success = false;
            void Action()
            {
                string packagePath = AppAttachManager.ResolveInstallPath(profileName, relativePath);
                success = AppControlDeployer.DeployPackage(null, true, false, packagePath, packageName);
            }

            RunWithImpersonation(runDirect, packageName, Action);
            return success;
        }

        /// <summary>
        /// Removes and redeploys a broken package. Returns true only if the health check after the
        /// deploy reports the package healthy (NeedsAttention).
        /// </summary>
        internal static bool ApplyWithCleanup(string packageName, string profileName, string relativePath, bool runDirect, bool force, string version)
        {
            // began is true only when this call took the TryBegin slot, so only then does the
            // finally call Complete. With force the slot is never requested and never released.
            bool began = false;

            if (!force)
            {
                // If the slot is taken, nothing is deployed. The call waits for the other
                // operation to stop staging, then returns the NeedsAttention result of a fresh
                // health check.
                if (!StagingStateManager.TryBegin(packageName, ResourceStringTable.GetString(43858)))
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(43849) + packageName + ResourceStringTable.GetString(43839),
                        EventLogEntryType.Information, ConstantTable.GetValue(659));
                    StagingStateManager.WaitUntilNotStaging(packageName, StagingStateManager.RefreshInterval);
                    return StagingStateManager.GetHealth(packageName, true, false, false).NeedsAttention;
                }

                began = true;
            }

            // verified is the return value. registered records that CheckBackoff let this attempt
            // through, so the finally reports the outcome through SetBlocked only for attempts
            // that were actually made.
            bool verified = false;
            bool registered = false;

            void Restore()
            {
                string packagePath = AppAttachManager.ResolveInstallPath(profileName, relativePath);
                // An unresolvable or absent package file ends the attempt before the backoff
                // check. registered stays false, so no outcome is recorded for backoff.
                if (string.IsNullOrEmpty(packagePath) || !ServiceFileManager.FileExists(packagePath))
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(43041) + packageName + ResourceStringTable.GetString(43905) + version + ResourceStringTable.GetString(43880) + packagePath + ResourceStringTable.GetString(44225),
                        EventLogEntryType.Warning, ConstantTable.GetValue(667));
                    return;
                }

                // A refused backoff check ends the attempt silently and leaves registered false.
                if (!StagingStateManager.CheckBackoff(packageName))
                    return;

                registered = true;

                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(44104) + packageName + ResourceStringTable.GetString(44075) + version + ResourceStringTable.GetString(44061) + packagePath,
                    EventLogEntryType.Information, ConstantTable.GetValue(669));

                // The users holding the package are logged before it is removed.
                LogPackageUsers(packageName);

                // Redeploy happens only after removal reports success and FindPackage no longer
                // returns the package. Either failure logs an error and returns, so a deploy never
                // runs over a registration that is still present.
                if (!AppControlDeployer.RemovePackageIfPresent(packageName, true, false))
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(45017) + packageName + ResourceStringTable.GetString(44989),
                        EventLogEntryType.Error, ConstantTable.GetValue(660));
                    return;
                }

                if (new PackageManager().FindPackage(packageName) != null)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(45017) + packageName + ResourceStringTable.GetString(44914),
                        EventLogEntryType.Error, ConstantTable.GetValue(660));
                    return;
                }

                // The DeployPackage result is not used. Success is judged solely by the health
                // check that follows, which passes true as its third argument.
                AppControlDeployer.DeployPackage(null, true, false, packagePath, packageName);

                PackageHealthInfo health = StagingStateManager.GetHealth(packageName, true, true, false);
                if (health.NeedsAttention)
                {
                    verified = true;
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(43041) + packageName + ResourceStringTable.GetString(44632),
                        EventLogEntryType.Information, ConstantTable.GetValue(661));
                    return;
                }

                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(45017) + packageName + ResourceStringTable.GetString(37335) + health.State.ToString() +
                    ResourceStringTable.GetString(37253) + health.Source + ResourceStringTable.GetString(37255) + health.Detail + ResourceStringTable.GetString(37250),
                    EventLogEntryType.Error, ConstantTable.GetValue(660));
            }

            try
            {
                // In direct mode, exceptions from Restore propagate to this catch. In impersonated
                // mode, RunWithImpersonation already catches and logs them.
                RunWithImpersonation(runDirect, packageName, Restore);
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(43631) + packageName + ResourceStringTable.GetString(35591) + ex.Message,
                    EventLogEntryType.Error, ConstantTable.GetValue(660));
            }
            finally
            {
                // This runs even after an exception. The outcome is recorded before Complete
                // releases the slot.
                if (registered)
                    StagingStateManager.SetBlocked(packageName, verified);

                if (began)
                    StagingStateManager.Complete(packageName);
            }

            return verified;
        }

        /// <summary>
        /// For a package already installed, this checks its runtime and manifest dependencies. It
        /// stages dependency packages only when some are missing. Returns true only when the Deploy
        /// local function ends with a NeedsAttention health result, or when nothing is missing and
        /// the health check passes.
        /// </summary>
        internal static bool ApplyPackageUpdate(string packageName, string profileName, string relativePath, bool runDirect, bool force)
        {
            // The suffix gives updates a backoff key separate from the plain package name that
            // ApplyWithCleanup uses, so the two paths back off independently.
            string backoffKey = packageName + ResourceStringTable.GetString(35411);
            bool deployed = false;
            bool began = false;
            // Both variables are assigned in the outer try before Deploy runs, and Deploy reads
            // them through closure.
            PackageManager packageManager = null;
            List<string> missingDependencies = null;

            void Deploy()
            {
                string packagePath = AppAttachManager.ResolveInstallPath(profileName, relativePath);
                // Dependencies are looked up in a location derived from the directory of the
                // package file. An empty packagePath yields null, then an empty URI list and the
                // warning below.
                string dependencyPath = string.IsNullOrEmpty(packagePath) ? null : Path.GetDirectoryName(packagePath) + ResourceStringTable.GetString(43923);
                List<string> extractedFiles = null;
                bool anyStaged = false;

                try
                {
                    // CollectPackageUris also returns the files it extracted. The finally uses
                    // that list for cleanup.
                    List<Uri> dependencyUris = dependencyPath == null
                        ? new List<Uri>()
                        : AppControlDeployer.CollectPackageUris(dependencyPath, false, out extractedFiles);

                    // With no dependency packages found, Deploy returns before the health check,
                    // so deployed stays false. The finally still runs.
                    if (dependencyUris.Count == 0)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(
                            ResourceStringTable.GetString(43734) + packageName + ResourceStringTable.GetString(43716) +
                            string.Join(ResourceStringTable.GetString(43628), missingDependencies) + ResourceStringTable.GetString(43603) + dependencyPath + ResourceStringTable.GetString(44540),
                            EventLogEntryType.Warning, ConstantTable.GetValue(663));
                        return;
                    }

                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(44374) + packageName + ResourceStringTable.GetString(44300) +
                        string.Join(ResourceStringTable.GetString(43628), missingDependencies) + ResourceStringTable.GetString(44303) + dependencyPath,
                        EventLogEntryType.Information, ConstantTable.GetValue(664));

                    // Every URI is attempted even after a failure. anyStaged becomes true if at
                    // least one staging call returns true.
                    foreach (Uri dependencyUri in dependencyUris)
                    {
                        if (StageDependency(packageManager, dependencyUri, packageName))
                            anyStaged = true;
                    }
                }
                finally
                {
                    // Extracted files are deleted only when nothing was staged. Once any
                    // dependency is staged they are kept. Each deletion error is ignored so the
                    // remaining files are still tried.
                    if (extractedFiles != null && !anyStaged)
                    {
                        foreach (string extractedFile in extractedFiles)
                        {
                            try
                            {
                                File.Delete(extractedFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // The health check runs whether or not staging succeeded. deployed depends only on
                // NeedsAttention.
                PackageHealthInfo health = StagingStateManager.GetHealth(packageName, true, force, false);
                if (health.NeedsAttention)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(38121) + packageName + ResourceStringTable.GetString(38066),
                        EventLogEntryType.Information, ConstantTable.GetValue(661));
                    deployed = true;
                    return;
                }

                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(37946) + packageName + ResourceStringTable.GetString(38909) + health.State.ToString() +
                    ResourceStringTable.GetString(38862) + health.Source + ResourceStringTable.GetString(44300) + health.Detail + ResourceStringTable.GetString(38838),
                    EventLogEntryType.Error, ConstantTable.GetValue(662));
            }

            try
            {
                // If the package is not found, the method returns false before began is set, so no
                // backoff outcome is recorded.
                packageManager = new PackageManager();
                Package package = packageManager.FindPackage(packageName);
                if (package == null)
                    return false;

                // origin keeps its default value unless TryGetInstalledPackage succeeds, in which
                // case it is whatever InstallRuntime returns.
                PackageOrigin origin = default;
                if (RuntimeInstaller.TryGetInstalledPackage(packageName, out Version runtimeVersion, out string runtimeName, out Windows.System.ProcessorArchitecture runtimeArchitecture))
                    origin = RuntimeInstaller.InstallRuntime(runtimeVersion, runtimeName, runtimeArchitecture, packageName);

                missingDependencies = DiscoverDependencies(packageManager, package, packageName);

                // With nothing missing and origin equal to Installed, nothing is staged. The
                // result comes from the health check alone, which accepts either NeedsAttention or
                // the Installed state.
                if (missingDependencies.Count == 0 && origin == PackageOrigin.Installed)
                {
                    PackageHealthInfo health = StagingStateManager.GetHealth(packageName, true, force, false);
                    if (health.NeedsAttention || health.State == MsixHealthState.Installed)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(
                            ResourceStringTable.GetString(36190) + packageName + ResourceStringTable.GetString(36143),
                            EventLogEntryType.Information, ConstantTable.GetValue(661));
                        return true;
                    }

                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(36012) + packageName + ResourceStringTable.GetString(35954) + health.State.ToString() +
                        ResourceStringTable.GetString(35869) + health.Source + ResourceStringTable.GetString(36826) + health.Detail + ResourceStringTable.GetString(36821),
                        EventLogEntryType.Error, ConstantTable.GetValue(662));
                    return false;
                }

                // Nothing is missing, but origin is some other value: a warning is logged and
                // false is returned without staging.
                if (missingDependencies.Count == 0)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(36777) + packageName + ResourceStringTable.GetString(36658),
                        EventLogEntryType.Warning, ConstantTable.GetValue(663));
                    return false;
                }

                if (!StagingStateManager.CheckBackoff(backoffKey))
                    return false;

                // began is set before Deploy runs so that the finally records the outcome even if
                // Deploy throws.
                began = true;
                RunWithImpersonation(runDirect, packageName, Deploy);
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(36012) + packageName + ResourceStringTable.GetString(36539) + ex.Message,
                    EventLogEntryType.Error, ConstantTable.GetValue(662));
            }
            finally
            {
                if (began)
                    StagingStateManager.SetBlocked(backoffKey, deployed);
            }

            return deployed;
        }

        /// <summary>
        /// Starts staging with no extra dependency URIs and DeploymentOptions.None, then waits up
        /// to ShortRetryDelay through DeploymentWaiter. Returns true only when WaitOrCancel reports
        /// Completed. Every other outcome is logged by operation status, the operation is closed,
        /// and false is returned. Exceptions are logged as warnings.
        /// </summary>
        private static bool StageDependency(PackageManager packageManager, Uri packageUri, string packageName)
        {
            try
            {
                var stagingOperation = packageManager.StagePackageAsync(packageUri, null, DeploymentOptions.None);
                var waiter = new DeploymentWaiter(stagingOperation);

                // The warning goes out before the wait and shows the timeout in minutes, so a slow
                // stage is visible while it is in progress.
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(61623) + packageUri.ToString() + ResourceStringTable.GetString(61571) +
                    StagingStateManager.ShortRetryDelay.TotalMinutes.ToString() + ResourceStringTable.GetString(61541),
                    EventLogEntryType.Warning, ConstantTable.GetValue(530));

                if (waiter.WaitOrCancel(StagingStateManager.ShortRetryDelay) == WaitResult.Completed)
                    return true;

                // Status is read again after the wait. A Completed status at this point is logged
                // as information, but the method still returns false.
                if (stagingOperation.Status == Windows.Foundation.AsyncStatus.Completed)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(61501) + packageUri.ToString() + ResourceStringTable.GetString(61472) + packageName,
                        EventLogEntryType.Information, ConstantTable.GetValue(664));
                }
                else if (stagingOperation.Status == Windows.Foundation.AsyncStatus.Error)
                {
                    // GetResults on an errored operation supplies the DeploymentResult whose
                    // ErrorText is logged next to the described error.
                    DeploymentResult result = stagingOperation.GetResults();
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(61459) + packageUri.ToString() + ResourceStringTable.GetString(61472) + packageName +
                        ResourceStringTable.GetString(60077) + StagingStateManager.DescribeDeploymentError(stagingOperation, result) +
                        ResourceStringTable.GetString(60071) + result.ErrorText,
                        EventLogEntryType.Warning, ConstantTable.GetValue(663));
                }
                else
                {
                    // This branch covers the Started and Canceled statuses. The reason text
                    // depends on whether the waiter asked for cancellation, and in that case
                    // includes the timeout in minutes.
                    string reason = waiter.IsCancelRequested
                        ? ResourceStringTable.GetString(60027) + StagingStateManager.ShortRetryDelay.TotalMinutes.ToString() + ResourceStringTable.GetString(59977)
                        : ResourceStringTable.GetString(60025);

                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(61459) + packageUri.ToString() + ResourceStringTable.GetString(61472) + packageName +
                        ResourceStringTable.GetString(60046) + reason,
                        EventLogEntryType.Warning, ConstantTable.GetValue(663));
                }

                try
                {
                    // Close runs only on the non-success paths, because a completed wait returns
                    // before this point.
                    stagingOperation.Close();
                }
                catch
                {
                    //Ignore.Operation may not exist anymore.
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(61459) + packageUri.ToString() + ResourceStringTable.GetString(61472) + packageName +
                    ResourceStringTable.GetString(59950) + ex.Message,
                    EventLogEntryType.Warning, ConstantTable.GetValue(663));
            }

            return false;
        }

        /// <summary>
        /// Reads the package manifest and lists each PackageDependency element that has no
        /// satisfying installed package. A match needs the same name and publisher, a version at
        /// least MinVersion, a compatible architecture and an OK status. A missing manifest file
        /// gives an empty list, which callers treat as nothing missing.
        /// </summary>
        private static List<string> DiscoverDependencies(PackageManager packageManager, Package package, string sPackageName)
        {
            List<string> discoveredDeps = new List<string>();
            string manifestPath = StagingStateManager.GetPackagePath(package, sPackageName);
            if (!File.Exists(manifestPath))
                return discoveredDeps;

            var manifestDoc = XDocument.Load(manifestPath);
            var arch = package.Id.Architecture;

            // Elements are matched by local name only, so the XML namespace of the manifest does
            // not matter.
            foreach (var node in manifestDoc.Descendants().Where(m => m.Name.LocalName == "PackageDependency"))
            {
                // Casting an absent attribute to string gives null. Entries without a Name or
                // Publisher are skipped and never reported.
                string depName = (string)node.Attribute("Name");
                string depPublisher = (string)node.Attribute("Publisher");
                string depMinVersion = (string)node.Attribute("MinVersion");

                if (string.IsNullOrEmpty(depName) || string.IsNullOrEmpty(depPublisher))
                    continue;

                if (!System.Version.TryParse(depMinVersion ?? "0.0.0.0", out var minVer))
                    minVer = new System.Version(0, 0, 0, 0);

                bool found = false;
                bool unhealthy = false;

                foreach (var installedDep in packageManager.FindPackages(depName, depPublisher))
                {
                    // PackageVersion fields are copied into System.Version so that the >=
                    // comparison with minVer works.
                    var installedVer = new System.Version(
                        installedDep.Id.Version.Major,
                        installedDep.Id.Version.Minor,
                        installedDep.Id.Version.Build,
                        installedDep.Id.Version.Revision
                    );

                    // A candidate is compatible if its architecture matches, if the dependency is
                    // Neutral, or if the main package is Neutral. An x64 package accepts an x64 or
                    // Neutral dependency but rejects x86.
                    bool archCompatible = installedDep.Id.Architecture == arch ||
                        installedDep.Id.Architecture == Windows.System.ProcessorArchitecture.Neutral ||
                        (arch == Windows.System.ProcessorArchitecture.Neutral);

                    if (installedVer >= minVer && archCompatible)
                    {
                        // A candidate that matches but fails verification marks the dependency
                        // unhealthy and the search continues. Any later candidate that verifies OK
                        // still counts as found.
                        if (installedDep.Status.VerifyIsOK())
                        {
                            found = true;
                            break;
                        }

                        unhealthy = true;
                    }
                }

                // The unhealthy flag chooses which marker text goes into the descriptor, so the
                // log tells "present but not OK" apart from "absent".
                if (!found)
                    discoveredDeps.Add(depName + ResourceStringTable.GetString(54511) + minVer.ToString() + ResourceStringTable.GetString(55149) +
                        (unhealthy ? ResourceStringTable.GetString(55873) : ResourceStringTable.GetString(55364)) + ResourceStringTable.GetString(55851));
            }

            return discoveredDeps;
        }

        /// <summary>
        /// Sweeps every package name StagingStateManager has a stage value for, skipping those
        /// currently staging. A NotInstalled package has its stage entry cleared. A Broken one is
        /// removed under the TryBegin slot. Each package has its own catch so one failure does not
        /// stop the loop. The outer catch covers failures in enumerating the names.
        /// </summary>
        internal static void CleanupStagedPackages()
        {
            try
            {
                foreach (string packageName in StagingStateManager.GetStageValueNames())
                {
                    try
                    {
                        if (StagingStateManager.IsStaging(packageName))
                            continue;

                        PackageHealthInfo health = StagingStateManager.GetHealth(packageName, true, false, false);
                        if (health.State == MsixHealthState.NotInstalled)
                        {
                            StagingStateManager.ClearStageInRegistry(packageName);
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(56558) + packageName + ResourceStringTable.GetString(56523),
                                EventLogEntryType.Information, ConstantTable.GetValue(651));
                            continue;
                        }

                        // States other than NotInstalled and Broken are left untouched.
                        if (health.State != MsixHealthState.Broken)
                            continue;

                        // If another operation holds the slot, this package is skipped until the
                        // next sweep.
                        if (!StagingStateManager.TryBegin(packageName, ResourceStringTable.GetString(56370)))
                            continue;

                        try
                        {
                            // Health is checked again after taking the slot, since the state may
                            // have changed after the first check. The package is removed only if
                            // it is still Broken, and its entry is cleared if it is now
                            // NotInstalled.
                            PackageHealthInfo current = StagingStateManager.GetHealth(packageName, true, true, false);
                            if (current.State == MsixHealthState.Broken)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(
                                    ResourceStringTable.GetString(56558) + packageName + ResourceStringTable.GetString(56347) + current.Source +
                                    ResourceStringTable.GetString(57188) + current.Detail + ResourceStringTable.GetString(57018),
                                    EventLogEntryType.Information, ConstantTable.GetValue(651));
                                AppControlDeployer.RemovePackageIfPresent(packageName, true, false);
                            }
                            else if (current.State == MsixHealthState.NotInstalled)
                            {
                                StagingStateManager.ClearStageInRegistry(packageName);
                            }
                        }
                        finally
                        {
                            // Complete runs whenever TryBegin succeeded, even if the removal
                            // throws.
                            StagingStateManager.Complete(packageName);
                        }
                    }
                    catch (Exception ex)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(
                            ResourceStringTable.GetString(50615) + packageName + ResourceStringTable.GetString(50574) + ex.Message,
                            EventLogEntryType.Warning, ConstantTable.GetValue(665));
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(50541) + ex.Message,
                    EventLogEntryType.Warning, ConstantTable.GetValue(665));
            }
        }

        /// <summary>
        /// Removes the package only when a health check (third argument true) reports Broken. Other
        /// states except NotInstalled are only logged, and NotInstalled produces nothing. It does
        /// not take the TryBegin slot or redeploy. Exceptions are logged as warnings.
        /// </summary>
        internal static void RepairPackage(string packageName)
        {
            try
            {
                PackageHealthInfo health = StagingStateManager.GetHealth(packageName, true, true, false);
                if (health.State == MsixHealthState.Broken)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(51179) + packageName + ResourceStringTable.GetString(51150) + health.Source +
                        ResourceStringTable.GetString(51099) + health.Detail + ResourceStringTable.GetString(51078),
                        EventLogEntryType.Information, ConstantTable.GetValue(666));
                    AppControlDeployer.RemovePackageIfPresent(packageName, true, false);
                }
                else if (health.State != MsixHealthState.NotInstalled)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(51179) + packageName + ResourceStringTable.GetString(51020) + health.State.ToString() +
                        ResourceStringTable.GetString(50988) + health.Detail + ResourceStringTable.GetString(50991),
                        EventLogEntryType.Information, ConstantTable.GetValue(666));
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(50956) + packageName + ResourceStringTable.GetString(50705) + ex.Message,
                    EventLogEntryType.Warning, ConstantTable.GetValue(665));
            }
        }

        /// <summary>
        /// With runDirect or console mode, the action runs under the current identity and its
        /// exceptions reach the caller. Otherwise it runs inside a LogonSession created with the
        /// service credentials and LogonType.NewCredentials, disposed by the using block. Any
        /// exception in this branch, whether from the logon or the action, is logged here and not
        /// rethrown.
        /// </summary>
        private static void RunWithImpersonation(bool runDirect, string packageName, Action action)
        {
            if (runDirect || NorreVik.IsConsoleMode)
            {
                action();
                return;
            }

            try
            {
                using (LogonSession session = LogonSession.Create(ServiceCredentials.Domain, ServiceCredentials.UserName, ServiceCredentials.SecurePassword, LogonType.NewCredentials))
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(
                    ResourceStringTable.GetString(51649) + packageName + ResourceStringTable.GetString(51541) + ex.Message,
                    EventLogEntryType.Warning, ConstantTable.GetValue(667));
            }
        }

        /// <summary>
        /// Collects each user the package is registered for, with that user's install state, and
        /// logs them as one warning only if there are any. Every exception is swallowed, so this
        /// logging never stops the removal that follows it.
        /// </summary>
        private static void LogPackageUsers(string packageName)
        {
            try
            {
                PackageManager packageManager = new PackageManager();
                List<string> users = new List<string>();

                foreach (PackageUserInformation userInfo in packageManager.FindUsers(packageName))
                {
                    // The raw SID string is kept when translating it to an account name fails.
                    string user = userInfo.UserSecurityId;
                    try
                    {
                        user = new SecurityIdentifier(userInfo.UserSecurityId).Translate(typeof(NTAccount)).Value;
                    }
                    catch
                    {
                    }

                    users.Add(user + ResourceStringTable.GetString(81234) + userInfo.InstallState.ToString() + ResourceStringTable.GetString(81224));
                }

                if (users.Count > 0)
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(81226) + packageName + ResourceStringTable.GetString(74843) + string.Join(ResourceStringTable.GetString(75621), users),
                        EventLogEntryType.Warning, ConstantTable.GetValue(668));
                }
            }
            catch
            {
            }
        }
    }
}
