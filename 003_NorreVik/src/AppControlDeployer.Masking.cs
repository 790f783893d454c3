/*
 * Drives app masking for the service's groups in two ways. One way scans the top-level folders
 * under the adapter root, hands each selected folder to a package registrar and writes the outcome
 * as one summary log entry. The other way gathers .fxr/.fxa mask rule files, from the groups'
 * entries or from a machine-group rules XML, and copies them into the install path. RunMaintenance
 * picks the branch: when the TempPath file exists it applies local masks, otherwise it cleans up
 * mask files and then syncs them. Groups come from the shared SharedLists.Items collection, whose
 * entry lists SyncMaskFiles may trim in place, and per-item work runs through Parallel.ForEach
 * with errors logged under event ids rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace NorreVik
{
    internal static partial class AppControlDeployer
    {
        /// <summary>
        /// Walks every group in SharedLists.Items: a group with entries imports certificates for
        /// each entry through the shared DelegateCache instance, and an empty group only gets an
        /// information entry naming its Host.
        /// </summary>
        internal static void ProcessGroups()
        {
            foreach (var GroupPath in SharedLists.Items)
            {
                if (GroupPath.Entries.Count > 0)
                {
                    // ImportCertificates runs concurrently over this group's entries, and
                    // Parallel.ForEach blocks until all of them return, so groups are handled one
                    // after another.
                    Parallel.ForEach(GroupPath.Entries, DelegateCache.Instance.ImportCertificates);
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId($"AppMaskFinalize GroupId : {GroupPath.Host}", EventLogEntryType.Information, 466);
                }
            }
        }

        /// <summary>
        /// Returns true only for a path already recorded by an earlier call whose folder under the
        /// adapter root has gone unwritten for at least CacheExpiry. Staging paths, first
        /// notifications, recent writes and any exception return false. A true result removes the
        /// path, so the next notification for it counts as a first one again.
        /// </summary>
        private static bool TryClaimPath(string path)
        {
            bool isKnown = false;
            string reason = null;

            try
            {
                if (StagingStateManager.IsStaging(path))
                {
                    reason = "Staging in progress";
                }
                else
                {
                    // Contains and Add share one lock, so two concurrent notifications for the
                    // same path cannot both see it as unknown. The path is recorded even when it
                    // is new, which is what lets a later call get past the first-notification
                    // check.
                    lock (KnownShares)
                    {
                        isKnown = KnownShares.Contains(path);
                        KnownShares.Add(path);
                    }

                    if (!isKnown)
                    {
                        reason = "First change notification";
                    }
                    else if (DateTime.Now - Directory.GetLastWriteTime(ServiceBootstrap.AdapterName + "\\" + path) < CacheExpiry)
                    {
                        // Example with a CacheExpiry of 5 minutes: a folder written 2 minutes ago
                        // gives 2 < 5 and the notification is ignored, while one written 10
                        // minutes ago leaves reason null and is claimed.
                        // Directory.GetLastWriteTime returns a far-past time rather than throwing
                        // for a missing folder, so a known path whose folder is gone is claimed.
                        reason = $"Its a recent update {CacheExpiry.TotalMinutes} min, ignoring ...";
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure counts as a refusal: the reason carries the exception message and the
                // path is not claimed.
                reason = $"TryAcquireLock Error : {ex.Message}";
            }

            if (reason != null)
            {
                // The warning is written only when SuppressLogs is true, and the call returns
                // false either way.
                if (NorreVik.SuppressLogs)
                {
                    NorreVik.ClientLog.WriteEntryWithId($"Ignoring the Mask for the new {path} file , Cause : {reason} ", EventLogEntryType.Warning, 467);
                }

                return false;
            }

            lock (KnownShares)
            {
                KnownShares.Remove(path);
            }

            return true;
        }

        /// <summary>
        /// Builds mask items for the top-level folders under the adapter root and returns them even
        /// after an error, holding whatever was registered before it. GroupNameHashValue appears
        /// only in the start log entry, and Flag is passed to every registrar as IsRegistered.
        /// </summary>
        internal static List<Item> ScanDirectories(string GroupNameHashValue, bool Flag)
        {
            var items = new List<Item>();

            try
            {
                NorreVik.ClientLog.WriteEntryWithId($"Masking Started for the Group {GroupNameHashValue}", EventLogEntryType.Information, 147);

                var appFolders = new List<string>();

                try
                {
                    // Enumerate all directories under RootPath
                    string[] allDirectories = Directory.GetDirectories(ServiceBootstrap.AdapterName, "*", SearchOption.TopDirectoryOnly);

                    //Foreach Process all subdirectories
                    foreach (string subDir in allDirectories)
                    {
                        try
                        {
                            if (NorreVik.SuppressLogs) NorreVik.MainLog.WriteEntryWithId($"Processing directory: {subDir}", EventLogEntryType.Warning, 54);

                            var directoryInfo = new DirectoryInfo(subDir);

                            // Only folders flagged Compressed are queued. Those that are also
                            // Offline are looked up as installed packages and queued as
                            // "name,path", or as "name," when no path is found, while Compressed
                            // folders without Offline are queued as "name,SkippedApp".
                            if (directoryInfo.Attributes.HasFlag(FileAttributes.Compressed))
                            {
                                if (directoryInfo.Attributes.HasFlag(FileAttributes.Offline))
                                {
                                    var appFolder = GetInstalledPackagePath(directoryInfo.Name);
                                    if (appFolder != null)
                                    {
                                        appFolders.Add($"{directoryInfo.Name},{appFolder}");
                                    }
                                    else
                                        appFolders.Add($"{directoryInfo.Name},");
                                }
                                else
                                {
                                    appFolders.Add($"{directoryInfo.Name},SkippedApp");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing folder is logged and the loop moves on to the next one.
                            NorreVik.ClientLog.WriteEntryWithId($"Error processing directory {subDir}: {ex.Message}", EventLogEntryType.Warning, 469);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If enumeration itself fails, appFolders stays empty and the summary below
                    // reports that no app was chosen.
                    NorreVik.ClientLog.WriteEntryWithId($"Error enumerating directories at {ServiceBootstrap.AdapterName}: {ex.Message}", EventLogEntryType.Warning, 470);
                }

                if (appFolders.Count > 0)
                {
                    // Each queued "name,value" string gets its own PackageRegistrar, but all of
                    // them share the items list that is summarised and returned below.
                    Parallel.ForEach(appFolders, item =>
                        {
                            new PackageRegistrar { Items = items, IsRegistered = Flag }.RegisterPackage(item);
                        }
                    );
                    if (NorreVik.SuppressLogs) NorreVik.MainLog.WriteEntryWithId("Masking: All folders are processed properly", EventLogEntryType.Warning, 54);
                }

                var maskedFolders = new StringBuilder();
                maskedFolders.Append("Masking summary").AppendLine();

                if (items.Count > 0)
                {
                    foreach (var itemMetaData in items)
                    {
                        // Each item is sorted by its target location: exactly "MaskRemoved"
                        // reports removal, a "SkippedMask_" prefix reports a skip, and anything
                        // else counts as masked. A null target location makes StartsWith throw,
                        // which lands in the outer catch and leaves the summary unwritten.
                        if (itemMetaData.MsixItemTargetLocation == "MaskRemoved")
                        {
                            maskedFolders.Append($"{itemMetaData.MsixItemFullPackageName} - Masking Removed").AppendLine();
                        }
                        else if (itemMetaData.MsixItemTargetLocation.StartsWith("SkippedMask_"))
                        {
                            maskedFolders.Append($"{itemMetaData.MsixItemFullPackageName} - Masking Skipped").AppendLine();
                        }
                        else
                        {
                            maskedFolders.Append($"{itemMetaData.MsixItemFullPackageName} - Masked").AppendLine();
                        }
                    }
                }
                else
                {
                    maskedFolders.Append("No App chosen for Masking").AppendLine();
                }

                // The whole summary goes out as one multi-line information entry.
                NorreVik.ClientLog.WriteEntryWithId(maskedFolders.ToString(), EventLogEntryType.Information, 471);
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId($"Error in Masking : {ex.Message}", EventLogEntryType.Warning, 472);
            }

            return items;
        }

        /// <summary>
        /// With the launcher folder present, the TempPath file decides the mode: if it exists
        /// ApplyLocalMasks runs alone, and if not CleanupMaskFiles runs before SyncMaskFiles.
        /// Without the launcher folder nothing runs beyond a warning.
        /// </summary>
        internal static void RunMaintenance()
        {
            if (ServiceFileManager.DirectoryExists(NorreVik.LauncherPath))
            {
                if (ServiceFileManager.FileExists(PathConfiguration.TempPath))
                {
                    ApplyLocalMasks();
                    return;
                }

                ServiceJobs.CleanupMaskFiles();
                SyncMaskFiles();
                return;
            }

            NorreVik.UpdateLog.WriteEntryWithId("IPC Mask_Location Directory not found", EventLogEntryType.Warning, 473);
        }

        /// <summary>
        /// Reads the install path, collects mask rules from each group's entries, filters out those
        /// matching existing local items and passes the rest to CopyMaskRules. An exception
        /// anywhere before the copy skips the copy for this run.
        /// </summary>
        private static void SyncMaskFiles()
        {
            string installPath = null;

            try
            {
                installPath = ReadInstallPath();
                var existingItems = LoadLocalMaskItems();
                var maskItems = new List<AppMaskItem>();
                // The scanner writes into maskItems and holds existingItems, so both lists are
                // shared with the filtering and the copy that follow.
                var scanner = new MaskScanner { MaskItems = maskItems, ExistingItems = existingItems };

                foreach (var stubPaths in SharedLists.Items)
                {
                    // Under a licensed install, a group with more than one entry is cut down to
                    // its first entry in place. Because SharedLists.Items itself changes,
                    // ProcessGroups and later syncs also see one entry. Example: entries A, B, C
                    // become just A, and A's Label is logged.
                    if (LicenseChecker.IsLicensed && stubPaths.Entries.Count > 1)
                    {
                        try
                        {
                            var firstMachine = stubPaths.Entries.FirstOrDefault();
                            stubPaths.Entries.Clear();
                            stubPaths.Entries.Add(firstMachine);
                            NorreVik.UpdateLog.WriteEntryWithId($"Application Repository Id count exceeded 1 , using only {firstMachine.Label}", EventLogEntryType.Warning, 474);
                        }
                        catch (Exception ex)
                        {
                            NorreVik.UpdateLog.WriteEntryWithId($"Error - GetMaskItems : {ex.Message}", EventLogEntryType.Warning, 475);
                        }
                    }

                    if (stubPaths.Entries.Count > 0)
                    {
                        // Parallel.ForEach returns only after every CollectMaskItems call has
                        // finished, so maskItems is complete before the filtering below.
                        Parallel.ForEach(stubPaths.Entries, scanner.CollectMaskItems);
                    }
                    else
                    {
                        NorreVik.UpdateLog.WriteEntryWithId($"No entries for GroupId : {stubPaths.Host}", EventLogEntryType.Information, 476);
                    }
                }

                // The filters run only when both lists have items; otherwise every collected item
                // goes to the copy. RemoveAll drops each item for which either scanner predicate
                // returns true.
                if (maskItems.Count > 0 && existingItems.Count > 0)
                {
                    maskItems.RemoveAll(scanner.ExistsByFxrPath);
                    maskItems.RemoveAll(scanner.ExistsByFxaPath);
                }

                CopyMaskRules(maskItems, installPath);
            }
            catch (Exception ex)
            {
                NorreVik.UpdateLog.WriteEntryWithId($"Error Get Mask Items : {ex.Message}", EventLogEntryType.Warning, 481);
            }
        }

        /// <summary>
        /// Copies each rule's .fxr and .fxa files to the install path, at most two rules under an
        /// evaluation or licensed install; used for the share rules and the machine-group rules.
        /// </summary>
        private static void CopyMaskRules(List<AppMaskItem> maskItems, string installPath)
        {
            if (maskItems.Count > 0)
            {
                // The two-item cap applies under a licensed install or when the customer name is
                // "Evaluation"; otherwise every item is copied. Take(2) keeps list order and only
                // rebinds the parameter, so the caller's list is left unchanged. Example: five
                // items become the first two.
                if (LicenseChecker.IsLicensed || LicenseChecker.CustomerName == "Evaluation")
                {
                    if (maskItems.Count > 2)
                    {
                        NorreVik.UpdateLog.WriteEntryWithId("Mask item count exceeded 2 , only the first 2 are applied", EventLogEntryType.Warning, 477);
                        maskItems = maskItems.Take(2).ToList();
                    }
                }

                foreach (var rule in maskItems)
                {
                    try
                    {
                        // An empty path just skips that file, but if the .fxr copy throws, the
                        // .fxa of the same rule is not attempted; the loop still goes on to the
                        // next rule.
                        if (!string.IsNullOrEmpty(rule.FXRPath))
                        {
                            NorreVik.UpdateLog.WriteEntryWithId($"Applying Mask rule {rule.FXRPath} updated at {rule.LastWriteTimeFXR}", EventLogEntryType.Information, 478);
                            // The target is the install path plus the source file name, so two
                            // rules with the same file name from different folders write to the
                            // same target.
                            ServiceFileManager.CopyFileWithTimestamp(rule.FXRPath, installPath + "\\" + Path.GetFileName(rule.FXRPath));
                        }

                        if (!string.IsNullOrEmpty(rule.FXAPath))
                        {
                            NorreVik.UpdateLog.WriteEntryWithId($"Applying Mask assignment {rule.FXAPath} updated at {rule.LastWriteTimeFXA}", EventLogEntryType.Information, 478);
                            ServiceFileManager.CopyFileWithTimestamp(rule.FXAPath, installPath + "\\" + Path.GetFileName(rule.FXAPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error names the .fxr path whenever one is set, even when the .fxa
                        // copy was the one that failed.
                        var failedPath = string.IsNullOrEmpty(rule.FXRPath) ? rule.FXAPath : rule.FXRPath;
                        NorreVik.UpdateLog.WriteEntryWithId($"Error copying {failedPath} to {installPath} : {ex.Message}", EventLogEntryType.Warning, 479);
                    }
                }
            }
            else
            {
                NorreVik.UpdateLog.WriteEntryWithId("No App chosen for Masking", EventLogEntryType.Information, 480);
            }
        }

        //This method will fetch info from Master group XML policy files
        internal static List<AppMaskItem> LoadMaskItems()
        {
            // Returns an empty list when the TempPath file is missing or the rules file is still
            // absent after CheckServiceLog. Otherwise it reads the /MachineGroupRules/Rule
            // elements of that XML and keeps the rules that belong to the service's groups.
            var items = new List<AppMaskItem>();

            try
            {
                if (!ServiceFileManager.FileExists(PathConfiguration.TempPath))
                {
                    NorreVik.UpdateLog.WriteEntryWithId("Mask_Location not found", EventLogEntryType.Warning, 494);
                    return items;
                }

                // CheckServiceLog runs before the existence test, so the test sees the rules file
                // as CheckServiceLog leaves it.
                ServiceFileManager.CheckServiceLog();

                if (!File.Exists(ServiceFileManager.ServiceLogPath))
                {
                    NorreVik.UpdateLog.WriteEntryWithId("Machine group rules file not found", EventLogEntryType.Warning, 495);
                    return items;
                }

                var xDocument = new XmlDocument();
                xDocument.Load(ServiceFileManager.ServiceLogPath);

                XmlNodeList xMachineGroupRules = xDocument.SelectNodes("/MachineGroupRules/Rule");

                if (xMachineGroupRules != null && xMachineGroupRules.Count > 0)
                {
                    // Group ids are taken from each group's Domain. A rule is kept only when its
                    // MachineGroup text equals one of them ignoring case, so "GRP-A" matches
                    // "grp-a", and rules without a MachineGroup element are skipped without a log
                    // entry.
                    var machineGroupIds = new List<string>();
                    foreach (var stubPaths in SharedLists.Items)
                    {
                        machineGroupIds.Add(stubPaths.Domain);
                    }

                    foreach (XmlNode cMachineGroupRules in xMachineGroupRules)
                    {
                        try
                        {
                            var machineGroupNode = cMachineGroupRules.SelectSingleNode("MachineGroup");
                            if (machineGroupNode != null)
                            {
                                var machineGroupId = machineGroupNode.InnerText;
                                if (machineGroupIds.Contains(machineGroupId, StringComparer.OrdinalIgnoreCase))
                                {
                                    // LabelId, MachineGroupName and RuleName are optional
                                    // children, and a missing one leaves its property unset.
                                    var rule = new AppMaskItem();

                                    if (cMachineGroupRules.SelectSingleNode("LabelId") != null)
                                    {
                                        rule.AssignmentId = cMachineGroupRules.SelectSingleNode("LabelId").InnerText;
                                    }

                                    rule.MachineGroupId = machineGroupId;

                                    if (cMachineGroupRules.SelectSingleNode("MachineGroupName") != null)
                                    {
                                        rule.MachineGroupName = cMachineGroupRules.SelectSingleNode("MachineGroupName").InnerText;
                                    }

                                    if (cMachineGroupRules.SelectSingleNode("RuleName") != null)
                                    {
                                        rule.RuleName = cMachineGroupRules.SelectSingleNode("RuleName").InnerText;
                                    }

                                    if (rule.RuleName != null)
                                    {
                                        // Both file paths are built from RuleName under
                                        // LauncherPath's AppMasking\Rules folder; for example,
                                        // RuleName "Office" gives Office.fxr and Office.fxa there.
                                        rule.FXRPath = ValnoTix.Storage.StoragePath.Combine(NorreVik.LauncherPath, new[] { "AppMasking", "Rules", rule.RuleName + ".fxr" });
                                        rule.FXAPath = ValnoTix.Storage.StoragePath.Combine(NorreVik.LauncherPath, new[] { "AppMasking", "Rules", rule.RuleName + ".fxa" });
                                    }

                                    // A rule is added only when both files exist, and their write
                                    // times are stored for the log lines CopyMaskRules writes.
                                    if (ServiceFileManager.FileExists(rule.FXRPath) && ServiceFileManager.FileExists(rule.FXAPath))
                                    {
                                        rule.LastWriteTimeFXR = ServiceFileManager.GetEntryWriteTime(rule.FXRPath);
                                        rule.LastWriteTimeFXA = ServiceFileManager.GetEntryWriteTime(rule.FXAPath);
                                        items.Add(rule);
                                    }
                                    else
                                    {
                                        NorreVik.UpdateLog.WriteEntryWithId($"Mask files not found : {rule.FXRPath}", EventLogEntryType.Warning, 496);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in one rule is logged and the remaining rules are still
                            // read.
                            NorreVik.UpdateLog.WriteEntryWithId($"Error - GetMaskItems : {ex.Message}", EventLogEntryType.Warning, 497);
                        }
                    }
                }
                else
                {
                    NorreVik.UpdateLog.WriteEntryWithId("No machine group rules found", EventLogEntryType.Information, 498);
                }
            }
            catch (Exception ex)
            {
                NorreVik.UpdateLog.WriteEntryWithId($"Error Get Mask Items : {ex.Message}", EventLogEntryType.Warning, 499);
            }

            return items;
        }
    }
}
