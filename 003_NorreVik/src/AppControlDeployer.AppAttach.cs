using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ValnoTix.Storage;
using Windows.Foundation;
using Windows.Management.Deployment;
using NorreVik.Nimp;

namespace NorreVik
{
    static partial class AppControlDeployer
    {
        private static readonly string[] PackageFileExtensions = { ".msix", ".appx", ".msixbundle", ".appxbundle" };

        /// <summary>
        /// Stages (stageOnly) or adds for the current user the package file at packagePath, with
        /// the dependency packages found in dependencyPath (by default the folder that
        /// PackageDeployer.ApplyPackageUpdate uses beside the package). A remote package file is
        /// deployed from a local copy. Waits OperationTimeout; an operation still running after
        /// that is left to DeploymentState.RunDeployment, which cleans up when it ends, and the
        /// call returns false.
        /// </summary>
        internal static bool DeployPackage(string dependencyPath, bool stageOnly, bool forceShutdown, string packagePath, string packageName)
        {
            if (string.IsNullOrEmpty(packagePath))
                return false;

            DeploymentState state = new DeploymentState();
            state.PackageFullName = packageName;
            state.StagingPath = packagePath;
            state.FilesToDelete = null;
            try
            {
                state.PackagePath = ServiceFileManager.ResolveLocalCopy(packagePath);
                if (state.PackagePath == null)
                {
                    NorreVik.ClientLog.WriteEntryWithId("Package file not reachable: " + packagePath + " (" + packageName + ")", EventLogEntryType.Warning, 637);
                    return false;
                }

                if (dependencyPath == null)
                    dependencyPath = Path.GetDirectoryName(packagePath) + ResourceStringTable.GetString(43923);
                List<string> extractedFiles;
                List<Uri> dependencyUris = CollectPackageUris(dependencyPath, false, out extractedFiles);
                state.FilesToDelete = extractedFiles;

                PackageManager packageManager = new PackageManager();
                Uri packageUri = new Uri(Path.GetFullPath(state.PackagePath), UriKind.Absolute);
                DeploymentOptions options = forceShutdown ? DeploymentOptions.ForceApplicationShutdown : DeploymentOptions.None;
                state.Operation = stageOnly
                    ? packageManager.StagePackageAsync(packageUri, dependencyUris, options)
                    : packageManager.AddPackageAsync(packageUri, dependencyUris, options);
                DeploymentWaiter waiter = new DeploymentWaiter(state.Operation);

                if (waiter.WaitOrCancel(StagingStateManager.OperationTimeout) == WaitResult.TimedOut)
                {
                    // The attempt stays recorded, so the package cannot be claimed again, until
                    // RunDeployment releases it when the operation finally ends.
                    state.IsCancelled = waiter.IsCancelRequested;
                    StagingStateManager.RecordAttempt(packageName);
                    NorreVik.ClientLog.WriteEntryWithId("Deployment of " + packageName + " still running after " + StagingStateManager.OperationTimeout.TotalMinutes.ToString() + " minutes: " + packagePath, EventLogEntryType.Warning, 600);
                    waiter.SetCompletedCallback(state.RunDeployment);
                    return false;
                }

                bool deployed = state.Operation.Status == AsyncStatus.Completed;
                if (deployed)
                {
                    HideDirectory(packageName);
                    StagingStateManager.ClearReported(packageName);
                    NorreVik.ClientLog.WriteEntryWithId("Deployed " + packageName + " from " + packagePath, EventLogEntryType.Information, 602);
                }
                else if (state.Operation.Status == AsyncStatus.Error)
                {
                    DeploymentResult result = state.Operation.GetResults();
                    NorreVik.ClientLog.WriteEntryWithId("Deployment of " + packageName + " failed: " + StagingStateManager.DescribeDeploymentError(state.Operation, result) + " " + result.ErrorText, EventLogEntryType.Error, 599);
                    if (StagingStateManager.IsExcludedPackage(result.ErrorText))
                        StagingStateManager.LogStageEvent(packageName, packagePath, StagingStateManager.DescribeDeploymentError(state.Operation, result) + result.ErrorText);
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId("Deployment of " + packageName + " ended " + state.Operation.Status.ToString(), EventLogEntryType.Warning, 603);
                }

                // Completed within the wait: the same clean-up as a late completion, without the
                // cancelled-run handling.
                state.RunDeployment();
                return deployed;
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId("Deployment of " + packageName + " failed: " + ex.Message, EventLogEntryType.Error, 599);
                if (state.Operation == null)
                {
                    ServiceFileManager.DeleteIfDifferent(state.StagingPath, state.PackagePath);
                    if (state.FilesToDelete != null)
                    {
                        foreach (string file in state.FilesToDelete)
                        {
                            try { File.Delete(file); }
                            catch { }
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The package files (msix, appx and their bundles) in a local, UNC or Azure folder, as
        /// local file URIs. Remote files are copied into the temp folder first and listed in
        /// extractedFiles for the caller to delete. A missing folder gives an empty list.
        /// </summary>
        internal static List<Uri> CollectPackageUris(string folder, bool recursive, out List<string> extractedFiles)
        {
            List<Uri> uris = new List<Uri>();
            extractedFiles = new List<string>();
            if (string.IsNullOrEmpty(folder) || !ServiceFileManager.DirectoryExists(folder))
                return uris;

            bool isLocal = Directory.Exists(folder) && !folder.StartsWith(@"\\", StringComparison.Ordinal);
            foreach (StorageEntry entry in StorageProvider.ForPath(folder).EnumerateFiles(folder, "*", recursive))
            {
                string extension = Path.GetExtension(entry.Name ?? "");
                if (!PackageFileExtensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)))
                    continue;
                string localPath = entry.FullPath;
                if (!isLocal)
                {
                    localPath = Path.Combine(ServiceFileManager.TempDirectory, Guid.NewGuid().ToString("N") + "_" + entry.Name);
                    ServiceFileManager.CopyFileWithTimestamp(entry.FullPath, localPath);
                    extractedFiles.Add(localPath);
                }
                uris.Add(new Uri(Path.GetFullPath(localPath), UriKind.Absolute));
            }
            return uris;
        }

        /// <summary>
        /// Marks the install folder of a package with the attribute that
        /// AppAttachManager.CheckSharedFolderDirectory looks for.
        /// </summary>
        internal static void HideDirectory(string packageFullName)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(ServiceBootstrap.AdapterName + ResourceStringTable.GetString(29496) + packageFullName);
                if (directory.Exists)
                    directory.Attributes |= (FileAttributes)ConstantTable.e(468);
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(packageFullName + ": " + ex.Message, EventLogEntryType.Warning, 637);
            }
        }

        /// <summary>
        /// Deletes what is left of a removed package at path (the folder that GetPackageFullName
        /// found), under the service account's NewCredentials logon unless in console mode.
        /// </summary>
        internal static void ExecuteWithLogon(string path, string packageName)
        {
            DeploymentContext context = new DeploymentContext();
            context.Path = path;
            try
            {
                if (NorreVik.IsConsoleMode)
                {
                    context.Execute();
                    return;
                }
                using (LogonSession session = LogonSession.Create(ServiceCredentials.Domain, ServiceCredentials.UserName, ServiceCredentials.SecurePassword, LogonType.NewCredentials))
                {
                    context.Execute();
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(packageName + ": " + path + ": " + ex.Message, EventLogEntryType.Warning, ConstantTable.Get(590));
            }
        }

        /// <summary>
        /// The body of ExecuteWithLogon: deletes the folder, retrying like DeleteAppDirectory.
        /// </summary>
        internal static void RunWithImpersonation(string path)
        {
            try
            {
                uint attempts = (uint)ConstantTable.Get(3);
                while (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    Thread.Sleep(ConstantTable.Get(10));
                    attempts--;
                    if (attempts == 0L)
                        break;
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(path + ": " + ex.Message, EventLogEntryType.Warning, ConstantTable.Get(590));
            }
        }

        /// <summary>
        /// Checks and completes the App Attach fields of a share item before the attach pass:
        /// a disk path that can be reached, a volume GUID, and a disk type (taken from the disk
        /// file's extension when the cache left it empty). False drops the item.
        /// </summary>
        internal static bool EnsureAttachMetadata(Item item)
        {
            if (item == null || string.IsNullOrEmpty(item.AppAttachDiskpath) || string.IsNullOrEmpty(item.MsixItemFullPackageName))
                return false;
            Guid volumeGuid;
            if (!Guid.TryParse(item.AppAttachVolumeGuid ?? "", out volumeGuid))
                return false;
            if (string.IsNullOrEmpty(item.AppAttachDiskType))
                item.AppAttachDiskType = Path.GetExtension(item.AppAttachDiskpath).TrimStart('.').ToLowerInvariant();
            return ServiceFileManager.FileExists(item.AppAttachDiskpath);
        }

        /// <summary>
        /// Attaches the item's App Attach disk (unless mountDisk is false because it is already
        /// attached) and stages the package from its folder on the mounted volume.
        /// </summary>
        internal static bool AttachAppDisk(Item item, bool mountDisk)
        {
            try
            {
                if (mountDisk)
                {
                    string error = DiskMountHelper.AttachDisk(item.AppAttachDiskpath, item.AppAttachDiskType, item.AppAttachVolumeGuid);
                    if (error != null)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(item.MsixItemFullPackageName + ": " + item.AppAttachDiskpath + ": " + error, EventLogEntryType.Warning, ConstantTable.e(617));
                        return false;
                    }
                }

                string volumeRoot = DiskMountHelper.GetVolumeRoot(item.AppAttachVolumeGuid);
                string packageFolder = Path.Combine(volumeRoot, item.AppAttachParentFolder ?? "", item.MsixItemFullPackageName);
                if (!Directory.Exists(packageFolder))
                    packageFolder = Path.Combine(volumeRoot, item.AppAttachParentFolder ?? "");

                var operation = new PackageManager().StagePackageAsync(new Uri(packageFolder, UriKind.Absolute), null, DeploymentOptions.None);
                DeploymentWaiter waiter = new DeploymentWaiter(operation);
                if (waiter.WaitOrCancel(StagingStateManager.OperationTimeout) == WaitResult.TimedOut)
                {
                    WaitForDeployment(item.MsixItemFullPackageName, waiter, operation, item.AppAttachDiskpath);
                    return false;
                }
                if (operation.Status == AsyncStatus.Error)
                {
                    DeploymentResult result = operation.GetResults();
                    NorreVik.ClientLog.WriteEntryWithId(item.MsixItemFullPackageName + ": " + StagingStateManager.DescribeDeploymentError(operation, result) + " " + result.ErrorText, EventLogEntryType.Warning, ConstantTable.e(617));
                }
                bool staged = operation.Status == AsyncStatus.Completed;
                try { operation.Close(); } catch { }
                return staged;
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(item.MsixItemFullPackageName + ": " + ex.Message, EventLogEntryType.Warning, ConstantTable.e(617));
                return false;
            }
        }
    }
}
