/*
 * Brings locally stored deployment configuration files for published packages up to date with
 * their source copies, and runs a PowerShell script against a config file. SyncDeploymentConfigs
 * is the main path. It filters the shared AllItems list for deployable items and pairs each
 * published item with one of them by id and version. It then asks IsUpdateNeeded whether the local
 * file under CommonApplicationData, located by BuildConfigPath, fails IsConfigValid or is older
 * than its source, and if so calls DeployItem, which rechecks under StateLock and hands over to
 * RunAppvScript. Each read of AllItems here locks the list, and local copies from ResolveLocalCopy
 * are passed to DeleteIfDifferent in finally blocks.
 */
using ValnoTix.Storage;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.ServiceProcess;
using System.Text;

namespace NorreVik
{
    internal static partial class AppControlDeployer
    {
        /// <summary>
        /// A null configFile does nothing. Otherwise the script is a fixed resource prefix followed
        /// by the quoted local copy of the file. Any exception is logged as an error instead of
        /// being thrown, and the finally block hands both paths to DeleteIfDifferent even on
        /// failure, including when localCopy is still null.
        /// </summary>
        internal static void RunPowerShellScript(string configFile)
        {
            Collection<PSObject> results = default(Collection<PSObject>);
            string localCopy = null;
            try
            {
                if (configFile != null)
                {
                    localCopy = ServiceFileManager.ResolveLocalCopy(configFile);
                    string quote = ResourceStringTable.GetString(56916);
                    // Each occurrence of the quote string inside the path is doubled before the
                    // path is wrapped, the usual escape for a quoted argument: with quote q, the
                    // path aqb becomes aqqb and then qaqqbq. When the quote string is empty or
                    // localCopy is null, the path is used unchanged.
                    string escapedCopy = (localCopy != null && !string.IsNullOrEmpty(quote)) ? localCopy.Replace(quote, quote + quote) : localCopy;
                    string quotedPath = quote + escapedCopy + quote;
                    using (PowerShell powerShell = PowerShell.Create())
                    {
                        powerShell.AddScript(ResourceStringTable.GetString(49655) + quotedPath);
                        // Invoke runs synchronously. Non-terminating script errors land in
                        // Streams.Error instead of throwing, which is why HadErrors is checked
                        // separately below.
                        results = powerShell.Invoke();
                        if (results.Count > ConstantTable.e(2))
                        {
                            foreach (PSObject result in results)
                            {
                                // Each returned object adds one information entry built from two
                                // of its named members plus the quoted path.
                                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(49526) + result.Members[ResourceStringTable.GetString(50476)].Value + ResourceStringTable.GetString(50435) + result.Members[ResourceStringTable.GetString(50288)].Value + ResourceStringTable.GetString(50281) + quotedPath, EventLogEntryType.Information, ConstantTable.e(418));
                            }
                        }
                        if (powerShell.HadErrors)
                        {
                            foreach (ErrorRecord error in powerShell.Streams.Error)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(50274) + error.ToString(), EventLogEntryType.Error, ConstantTable.e(419));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(50224) + ex.Message, EventLogEntryType.Error, ConstantTable.e(420));
            }
            finally
            {
                ServiceFileManager.DeleteIfDifferent(configFile, localCopy);
            }
        }

        /// <summary>
        /// Temp folder cleanup runs first. Published items are walked only on a domain-joined
        /// computer. A failure for one published item is logged as a warning and the loop moves on
        /// to the next, while a failure outside the loop is logged once. IsUpdating is cleared and
        /// the finish entry written after the outer try/catch, so both happen whether or not an
        /// exception was caught.
        /// </summary>
        public static void SyncDeploymentConfigs()
        {
            List<Item> deployableItems = default(List<Item>);
            try
            {
                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(50904), EventLogEntryType.Information, ConstantTable.e(421));
                DeleteTempFolder();
                if (!DomainManager.IsComputerInDomain())
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(51390), EventLogEntryType.Information, ConstantTable.e(423));
                }
                else
                {
                    lock (AllItems)
                    {
                        // ToList takes a snapshot while the lock is held, so the long loop below
                        // runs without keeping AllItems locked.
                        deployableItems = AllItems.Where(DelegateCache.Instance.IsAppvDeployable).ToList();
                    }
                    if (deployableItems.Count > ConstantTable.e(2))
                    {
                        foreach (Item publishedItem in GetPublishedItems())
                        {
                            // A new matcher is made per published item because its Reference field
                            // is the state the MatchesVersionReference predicate compares against.
                            VersionIdReferenceMatcher matcher = new VersionIdReferenceMatcher();
                            matcher.Reference = publishedItem;
                            string configFilePath = null;
                            try
                            {
                                if (matcher.Reference != null)
                                {
                                    // Published items lacking either the id or the version id are
                                    // skipped without logging.
                                    if (!string.IsNullOrEmpty(matcher.Reference.AppvItemId) && !string.IsNullOrEmpty(matcher.Reference.AppvItemVersionId))
                                    {
                                        Item deployableItem = deployableItems.FirstOrDefault(matcher.MatchesVersionReference);
                                        if (deployableItem != null)
                                        {
                                            // The path is captured before IsUpdateNeeded runs so
                                            // that the catch block below can name it in its
                                            // warning.
                                            configFilePath = deployableItem.AppvDeploymentConfigFile.Trim();
                                            // This first check runs without StateLock. DeployItem
                                            // repeats it while holding that lock.
                                            if (IsUpdateNeeded(deployableItem, matcher.Reference.AppvItemId, matcher.Reference.AppvItemVersionId, out bool configMissing))
                                            {
                                                DeployItem(deployableItem, matcher.Reference, configMissing);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(50690) + (configFilePath != null ? ResourceStringTable.GetString(51652) + configFilePath + ResourceStringTable.GetString(51654) : "") + ResourceStringTable.GetString(51559) + (matcher.Reference != null ? matcher.Reference.AppvItemName + ResourceStringTable.GetString(51527) + matcher.Reference.AppvItemVersion : ResourceStringTable.GetString(51535)) + ResourceStringTable.GetString(51457) + ex.Message + ResourceStringTable.GetString(51451), EventLogEntryType.Warning, ConstantTable.e(422));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(51233) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(424));
            }
            NorreVik.IsUpdating = false;
            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(52191), EventLogEntryType.Information, ConstantTable.e(425));
        }

        /// <summary>
        /// Returns null when the metrics setting is off or the id is empty. Otherwise it returns
        /// the first item accepted by MatchesDeploymentConfig, or null when none is. Returning from
        /// inside the lock block still releases the lock.
        /// </summary>
        internal static Item FindItemById(string id)
        {
            DeploymentConfigMatcher matcher = new DeploymentConfigMatcher();
            matcher.VersionId = id;
            if (Settings2.IsMetricsOn && !string.IsNullOrEmpty(matcher.VersionId))
            {
                lock (AllItems)
                {
                    return AllItems.FirstOrDefault(matcher.MatchesDeploymentConfig);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false when any input is missing or when the directory of the expected local
        /// config does not exist. When the directory exists but IsConfigValid rejects the file, it
        /// returns true and sets configMissing. Otherwise the answer comes from comparing write
        /// times.
        /// </summary>
        internal static bool IsUpdateNeeded(Item item, string packageId, string versionId, out bool configMissing)
        {
            configMissing = false;
            if (item != null && !string.IsNullOrWhiteSpace(item.AppvDeploymentConfigFile) && !string.IsNullOrEmpty(packageId) && !string.IsNullOrEmpty(versionId))
            {
                string configPath = BuildConfigPath(packageId, versionId);
                string configDirectory = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(configDirectory) && Directory.Exists(configDirectory))
                {
                    if (!IsConfigValid(configPath))
                    {
                        configMissing = true;
                        return true;
                    }
                    DateTime localWriteTime = File.GetLastWriteTimeUtc(configPath);
                    // The source time prefers the value cached on the item and asks storage only
                    // when none is cached. Example: source 10:05 UTC against local 10:00 gives
                    // true, while equal times give false.
                    DateTime sourceWriteTime = (item.AppvDeploymentConfigFileLastWriteTimeUtc != null) ? item.AppvDeploymentConfigFileLastWriteTimeUtc.Value : ServiceFileManager.GetEntryWriteTime(item.AppvDeploymentConfigFile.Trim());
                    // A source time of DateTime.MinValue returns false instead of being compared
                    // with the local time.
                    if (sourceWriteTime != DateTime.MinValue)
                    {
                        return sourceWriteTime > localWriteTime;
                    }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Inside StateLock the need is decided again and the configMissing argument is replaced by
        /// that fresh result, so the decision and the deploy happen under the same lock. Each
        /// rejected step returns false. Otherwise the result is whatever RunAppvScript returns.
        /// </summary>
        internal static bool DeployItem(Item item, Item publishedItem, bool configMissing)
        {
            string localCopy = null;
            if (item != null && publishedItem != null && !string.IsNullOrWhiteSpace(item.AppvDeploymentConfigFile))
            {
                string configFile = item.AppvDeploymentConfigFile.Trim();
                lock (StateLock)
                {
                    try
                    {
                        if (!IsUpdateNeeded(item, publishedItem.AppvItemId, publishedItem.AppvItemVersionId, out configMissing))
                        {
                            return false;
                        }
                        // The source file must exist before a local copy is resolved from it.
                        if (!ServiceFileManager.FileExists(configFile))
                        {
                            return false;
                        }
                        localCopy = ServiceFileManager.ResolveLocalCopy(configFile);
                        string configPackageId = ReadAttributeValue(localCopy);
                        // Ids are compared after stripping leading and trailing braces and
                        // ignoring case, so {ABC-1} matches abc-1. A config with no readable id is
                        // rejected the same way as a mismatch.
                        if (string.IsNullOrEmpty(configPackageId) || !string.Equals(configPackageId.Trim('{', '}'), publishedItem.AppvItemId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                        {
                            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(52659) + configFile + ResourceStringTable.GetString(52546) + publishedItem.AppvItemName + ResourceStringTable.GetString(52530) + publishedItem.AppvItemVersion + ResourceStringTable.GetString(52517) + publishedItem.AppvItemId + ResourceStringTable.GetString(52506) + ((configPackageId != null) ? configPackageId : ResourceStringTable.GetString(52453)) + ResourceStringTable.GetString(52447), EventLogEntryType.Warning, ConstantTable.e(426));
                            return false;
                        }
                        // configMissing only selects which information message is logged; the
                        // deploy call below is the same either way.
                        if (configMissing)
                        {
                            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(52659) + configFile + ResourceStringTable.GetString(52347) + publishedItem.AppvItemName + ResourceStringTable.GetString(52530) + publishedItem.AppvItemVersion + ResourceStringTable.GetString(52310), EventLogEntryType.Information, ConstantTable.e(427));
                        }
                        else
                        {
                            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(52659) + configFile + ResourceStringTable.GetString(53211) + publishedItem.AppvItemName + ResourceStringTable.GetString(52530) + publishedItem.AppvItemVersion + ResourceStringTable.GetString(53172), EventLogEntryType.Information, ConstantTable.e(428));
                        }
                        return RunAppvScript(configFile, localCopy, publishedItem);
                    }
                    finally
                    {
                        // localCopy is still null when the method returned before ResolveLocalCopy
                        // ran, and in that case cleanup is skipped.
                        if (localCopy != null)
                        {
                            ServiceFileManager.DeleteIfDifferent(configFile, localCopy);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs only when both settings are on and NorreVik is not running. Under SyncRoot, calls
        /// made sooner than ConstantTable.h(7) seconds after LastScanUtc return at once.
        /// </summary>
        internal static void RefreshIfDue()
        {
            if (Settings2.IsDebugMode && Settings2.IsMetricsOn)
            {
                if (NorreVik.IsRunning)
                {
                    return;
                }
                lock (SyncRoot)
                {
                    if ((DateTime.UtcNow - LastScanUtc).TotalSeconds < ConstantTable.h(7))
                    {
                        return;
                    }
                    try
                    {
                        if (ServiceFileManager.DirectoryExists(NorreVik.LauncherPath))
                        {
                            // If the gate is not obtained within the given timeout, this refresh
                            // is skipped instead of waiting for the reload already in progress.
                            if (!ReloadGate.Wait(ConstantTable.e(2)))
                            {
                                return;
                            }
                            try
                            {
                                // The async apply is blocked on synchronously while SyncRoot is
                                // held. GetAwaiter().GetResult() rethrows the task's own exception
                                // rather than an AggregateException, so the catch below sees its
                                // real message.
                                ApplyPackagesAsync(ConstantTable.e(2) != 0).GetAwaiter().GetResult();
                            }
                            finally
                            {
                                ReloadGate.Release();
                            }
                            // LastScanUtc moves forward only after a completed apply. A missing
                            // launcher folder, a busy gate or an exception leaves it unchanged, so
                            // the next call may try again.
                            LastScanUtc = DateTime.UtcNow;
                        }
                    }
                    catch (Exception ex)
                    {
                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(78246) + ex.Message + ResourceStringTable.GetString(78082), EventLogEntryType.Warning, ConstantTable.e(422));
                    }
                }
            }
        }

        /// <summary>
        /// Two strategies are used. If an item in AllItems matches packagePath, its configured file
        /// is returned after an existence check and an id check. Otherwise searchFolder is scanned
        /// for candidate files. Each rejected case returns null.
        /// </summary>
        private static string ResolveConfigPath(string packagePath, string searchFolder)
        {
            PathTypeMatcher matcher = new PathTypeMatcher();
            matcher.Path = packagePath;
            Item item;
            lock (AllItems)
            {
                item = AllItems.FirstOrDefault(matcher.MatchesPath);
            }
            if (item != null)
            {
                // A matching item with a blank config setting returns null without falling back to
                // the folder search.
                if (string.IsNullOrWhiteSpace(item.AppvDeploymentConfigFile))
                {
                    return null;
                }
                string configFile = item.AppvDeploymentConfigFile.Trim();
                if (!ServiceFileManager.FileExists(configFile))
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(78728) + matcher.Path + ResourceStringTable.GetString(78674) + configFile + ResourceStringTable.GetString(78570), EventLogEntryType.Warning, ConstantTable.e(409));
                    return null;
                }
                // The id check runs only when the item has an id. An item without one gets its
                // config path returned unchecked.
                if (!string.IsNullOrEmpty(item.AppvItemId))
                {
                    string localCopy = ServiceFileManager.ResolveLocalCopy(configFile);
                    try
                    {
                        string configPackageId = ReadAttributeValue(localCopy);
                        if (string.IsNullOrEmpty(configPackageId) || !string.Equals(configPackageId.Trim('{', '}'), item.AppvItemId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                        {
                            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(78504) + configFile + ResourceStringTable.GetString(78469) + matcher.Path + ResourceStringTable.GetString(78447) + item.AppvItemId + ResourceStringTable.GetString(78428) + ((configPackageId != null) ? configPackageId : ResourceStringTable.GetString(78380)) + ResourceStringTable.GetString(78374), EventLogEntryType.Warning, ConstantTable.e(426));
                            return null;
                        }
                    }
                    finally
                    {
                        ServiceFileManager.DeleteIfDifferent(configFile, localCopy);
                    }
                }
                return configFile;
            }
            List<string> list = new List<string>();
            // Entries that are null or have an empty path are left out of the candidate list.
            foreach (ValnoTix.Storage.StorageEntry storageEntry in ValnoTix.Storage.StorageProvider.ForPath(searchFolder).EnumerateFiles(searchFolder, ResourceStringTable.GetString(79239), ConstantTable.e(2) != 0))
            {
                if (storageEntry != null && !string.IsNullOrEmpty(storageEntry.FullPath))
                {
                    list.Add(storageEntry.FullPath);
                }
            }
            if (list.Count == 0)
            {
                return null;
            }
            // When the candidate count equals ConstantTable.e(5), the name-matching loop is not
            // used. The candidate at index e(2) is returned only if the marker search on its file
            // name is not below e(2), and null is returned otherwise.
            if (list.Count == ConstantTable.e(5))
            {
                if (Path.GetFileNameWithoutExtension(list[ConstantTable.e(2)]).IndexOf(ResourceStringTable.GetString(79230), StringComparison.OrdinalIgnoreCase) < ConstantTable.e(2))
                {
                    return null;
                }
                return list[ConstantTable.e(2)];
            }
            // Each candidate's base name has the resource suffix removed from its end, when
            // present, and is then compared case-insensitively with the package file name without
            // its extension. The first equal candidate wins.
            string packageName = Path.GetFileNameWithoutExtension(matcher.Path);
            foreach (string candidate in list)
            {
                string candidateName = Path.GetFileNameWithoutExtension(candidate);
                if (candidateName.EndsWith(ResourceStringTable.GetString(79173), StringComparison.OrdinalIgnoreCase))
                {
                    candidateName = candidateName.Substring(ConstantTable.e(2), candidateName.Length - ResourceStringTable.GetString(79173).Length);
                }
                if (candidateName.Equals(packageName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// The recursive flag comes from ConstantTable. A failure is logged as a warning and not
        /// rethrown, so SyncDeploymentConfigs carries on after it.
        /// </summary>
        private static void DeleteTempFolder()
        {
            string tempFolder = ResourceStringTable.GetString(80321);
            try
            {
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, ConstantTable.e(5) != 0);
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(69837) + tempFolder + ResourceStringTable.GetString(69679), EventLogEntryType.Information, ConstantTable.e(429));
                }
            }
            catch (Exception ex)
            {
                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(70575) + tempFolder + ResourceStringTable.GetString(70507) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(430));
            }
        }

        /// <summary>
        /// A parseable value is formatted with the resource format specifier and uppercased.
        /// Anything else has its outer braces trimmed, is uppercased, and is wrapped in the
        /// resource prefix and suffix.
        /// </summary>
        private static string NormalizeGuid(string value)
        {
            if (Guid.TryParse(value, out Guid guid))
            {
                return guid.ToString(ResourceStringTable.GetString(70392)).ToUpperInvariant();
            }
            return ResourceStringTable.GetString(70298) + value.Trim('{', '}').ToUpperInvariant() + ResourceStringTable.GetString(70275);
        }

        /// <summary>
        /// The path is CommonApplicationData, five fixed resource segments, the normalized package
        /// id, the normalized version id, and a final file name. Because both ids pass through
        /// NormalizeGuid, a parseable GUID written as {abc…} or ABC… yields the same path.
        /// </summary>
        internal static string BuildConfigPath(string packageId, string versionId)
        {
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(new string[]
            {
                baseFolder,
                ResourceStringTable.GetString(70269),
                ResourceStringTable.GetString(70263),
                ResourceStringTable.GetString(71130),
                ResourceStringTable.GetString(71107),
                ResourceStringTable.GetString(70975),
                NormalizeGuid(packageId),
                NormalizeGuid(versionId),
                ResourceStringTable.GetString(70960)
            });
        }
    }
}
