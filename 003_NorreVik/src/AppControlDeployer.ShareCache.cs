/*
 * Loads shared content cache files and merges their entries into the in-memory AllItems list,
 * turning each cached entry into an Item tagged with the share it came from. ImportShare handles
 * one share path. It checks that the directory exists, resolves the cache file through
 * ServiceFileManager, loads it with SharedContentCacheLoader, converts the entries, swaps them
 * into AllItems through ReplaceShareItems, and reports through its out flag whether usable content
 * was found. CleanStaleCaches scans per-share subfolders under a local cache root and applies only
 * caches whose share matches a rule entry label; ReportCleanup runs it and logs the outcome. The
 * nested DelegateCache holds static delegate fields and small instance methods that read item
 * fields, count group members, pick the highest AppV or MSIX version and check or remove MSIX
 * packages.
 */
using ValnoTix.Storage;
using Cassia;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace NorreVik
{
    #region Port of Extensions

    internal static partial class AppControlDeployer
    {
        /// <summary>
        /// Returns true once the cache file was read and AllItems was updated for this share, even
        /// if the scan was incomplete or matched nothing. Returns false when the directory is
        /// missing, the cache can't be resolved or loaded, or an exception is caught. The three
        /// early false paths return before ReplaceShareItems, so AllItems keeps its old entries for
        /// the share. hasContent is true only for a completed scan that yielded at least one item.
        /// </summary>
        private static bool ImportShare(string installedPath, out bool hasContent)
        {
            SharedContentCacheFile cacheFile = default(SharedContentCacheFile);
            string loadError = default(string);
            int appvCount = default(int);
            int msixCount = default(int);
            // Assigned before the try so every return, including the catch, leaves it false unless
            // the final else branch is reached.
            hasContent = false;
            try
            {
                if (!ServiceFileManager.DirectoryExists(installedPath))
                {
                    NorreVik.MainLog.WriteEntryWithId("Legacy registry marker path is invalid. InstalledPath=" + installedPath + ".",
                        EventLogEntryType.Warning, 617);
                    return false;
                }

                string cacheFilePath;
                bool isAppAttachShare;
                string syncError;
                string requestedShare;
                // Besides the local cache file path, this yields the requested share and an
                // app-attach flag, which are used here only in the log text.
                if (!ServiceFileManager.SyncFileFromSource(installedPath, out cacheFilePath, out isAppAttachShare, out syncError, out requestedShare))
                {
                    NorreVik.MainLog.WriteEntryWithId("Legacy registry marker did not reference a resolvable shared content cache. " +
                                "InstalledPath=" + installedPath +
                                "; Error=" + syncError + ".",
                                EventLogEntryType.Warning,
                                617);
                    return false;
                }

                // The null check also rejects a load that reports success but yields no object.
                if (!SharedContentCacheLoader.TryLoad(cacheFilePath, out cacheFile, out loadError) || cacheFile == null)
                {
                    NorreVik.MainLog.WriteEntryWithId("Shared content cache missing or invalid while processing legacy registry marker. " +
                                "SharedContentCacheFile=" + cacheFilePath +
                                "; Error=" + loadError + ".",
                                EventLogEntryType.Warning,
                                617);
                    return false;
                }

                // Entries are gathered off-lock and swapped in with one call, so readers never see
                // a half-built list.
                List<Item> importedItems = new List<Item>();

                if (cacheFile.Items != null)
                {
                    foreach (SharedContentCacheItem item in cacheFile.Items)
                    {
                        // ConvertItem returns null only for a null entry, so null entries in the
                        // file are skipped without a log line.
                        Item item2 = ConvertItem(item, installedPath);
                        if (item2 != null)
                        {
                            importedItems.Add(item2);

                            // These counters feed only the log messages below; items of any other
                            // Typeis are still imported.
                            if (string.Equals(item2.Typeis, "Processed AppV Content", StringComparison.OrdinalIgnoreCase))
                            {
                                appvCount++;
                            }
                            else if (string.Equals(item2.Typeis, "Processed MSIX Content", StringComparison.OrdinalIgnoreCase))
                            {
                                msixCount++;
                            }
                        }
                    }
                }

                // Runs even when importedItems is empty or the scan is incomplete, so a cache with
                // no entries clears any earlier entries for this share.
                ReplaceShareItems(installedPath, importedItems);

                // The two counts are gated by separate switches: AppV goes to ClientLog only in
                // verbose mode, and MSIX goes to SessionLog only in debug mode.
                if (Settings2.IsVerbose && appvCount > 0)
                {
                    NorreVik.ClientLog.WriteEntryWithId("Processed content found with entries " + appvCount +
                                " (AppV) on legacy share with UNC " + installedPath +
                                "; RequestedShareUNC=" + requestedShare +
                                "; AppAttachCacheShare=" + (isAppAttachShare ? "yes" : "no") +
                                "; WrittenUtc=" + cacheFile.WrittenUtc.ToString("yyyy-MM-dd HH:mm:ss.fffffff") + ".",
                                EventLogEntryType.Information,
                                618);
                }

                if (Settings2.IsDebugMode && msixCount > 0)
                {
                    NorreVik.SessionLog.WriteEntryWithId("Processed content found with entries " + msixCount +
                                " (MSIX) on legacy share with UNC " + installedPath +
                                "; RequestedShareUNC=" + requestedShare +
                                "; AppAttachCacheShare=" + (isAppAttachShare ? "yes" : "no") +
                                "; WrittenUtc=" + cacheFile.WrittenUtc.ToString("yyyy-MM-dd HH:mm:ss.fffffff") + ".",
                                EventLogEntryType.Information,
                                619);
                }

                // Scan state is checked before item count. For example, an incomplete scan with 5
                // items leaves those 5 in AllItems but returns true with hasContent false.
                if (!cacheFile.ScanCompleted)
                {
                    NorreVik.MainLog.WriteEntryWithId("Shared content cache state for ContentShare=" + installedPath +
                                "; Scan has not completed; WrittenUtc=" + cacheFile.WrittenUtc.ToString("yyyy-MM-dd HH:mm:ss.fffffff") +
                                "; ReturningToLegacyFallback",
                                EventLogEntryType.Warning,
                                620);
                }
                else if (importedItems.Count == 0)
                {
                    NorreVik.MainLog.WriteEntryWithId("Shared content cache state for ContentShare=" + installedPath +
                                "; Scan completed but contained no matching content for this legacy share; CacheWrittenUtc=" + cacheFile.WrittenUtc.ToString("yyyy-MM-dd HH:mm:ss.fffffff") +
                                ".",
                                EventLogEntryType.Information,
                                294);
                }
                else
                {
                    hasContent = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Uses the same event id, 617, as the other failure paths, so callers see one id
                // for every false return.
                NorreVik.MainLog.WriteEntryWithId("Shared content cache failed while processing legacy registry marker. " +
                                "ContentShare=" + installedPath +
                                "; Error=" + ex.Message + ".",
                                EventLogEntryType.Warning,
                                617);
                return false;
            }
        }

        /// <summary>
        /// Removal and re-add happen under one lock, so other threads that lock AllItems never see
        /// the share with its old entries gone and the new ones not yet added. The share match
        /// ignores case, so a path that differs only in letter case still replaces the earlier
        /// entries. Removing first keeps a repeated import of the same share from duplicating
        /// entries.
        /// </summary>
        private static void ReplaceShareItems(string share, List<Item> items)
        {
            lock (AllItems)
            {
                // Contentshareunc is set by ConvertItem from the share argument, so items added
                // here are matched again by the next replace for the same share.
                AllItems.RemoveAll((Item x) => string.Equals(x.Contentshareunc, share, StringComparison.OrdinalIgnoreCase));
                AllItems.AddRange(items);
            }
        }

        /// <summary>
        /// Returns null only for a null source. Otherwise it copies the common fields and adds
        /// type-specific fields based on Typeis.
        /// </summary>
        private static Item ConvertItem(SharedContentCacheItem source, string contentShare)
        {
            if (source == null)
            {
                return null;
            }
            // A LastWriteTimeUtc of DateTime.MinValue becomes a null LastWriteTime. For example,
            // an entry written with no time yields an Item whose LastWriteTime has no value.
            Item hwsResult = new Item
            {
                Typeis = source.Typeis,
                itemType = source.ItemType,
                Path = source.Path,
                LastWriteTime = ((source.LastWriteTimeUtc == DateTime.MinValue) ? null : new DateTime?(source.LastWriteTimeUtc)),
                Contentshareunc = contentShare
            };
            // MSIX fields are copied only for MSIX content, and the app-attach disk fields only
            // when ItemType is also "MSIX Disk Cache". An item whose Typeis matches neither branch
            // keeps only the common fields.
            if (string.Equals(source.Typeis, "Processed MSIX Content", StringComparison.OrdinalIgnoreCase))
            {
                hwsResult.MsixItemName = source.MsixItemName;
                hwsResult.MsixItemVersion = source.MsixItemVersion;
                hwsResult.MsixItemFullPackageName = source.MsixItemFullPackageName;
                if (string.Equals(source.ItemType, "MSIX Disk Cache", StringComparison.OrdinalIgnoreCase))
                {
                    hwsResult.AppAttachVolumeGuid = source.AppAttachVolumeGuid;
                    hwsResult.AppAttachVolumeID = source.AppAttachVolumeID;
                    hwsResult.AppAttachDiskpath = source.AppAttachDiskpath;
                    hwsResult.AppAttachParentFolder = source.AppAttachParentFolder;
                    hwsResult.AppAttachDiskType = source.AppAttachDiskType;
                }
            }
            else if (string.Equals(source.Typeis, "Processed AppV Content", StringComparison.OrdinalIgnoreCase))
            {
                hwsResult.AppvItemName = source.AppvItemName;
                hwsResult.AppvItemVersion = source.AppvItemVersion;
                hwsResult.AppvItemVersionId = source.AppvItemVersionId;
                hwsResult.AppvItemId = source.AppvItemId;
                hwsResult.AppvDeploymentConfigFile = source.AppvDeploymentConfigFile;
                hwsResult.AppvDeploymentConfigFileLastWriteTimeUtc = source.AppvDeploymentConfigFileLastWriteTimeUtc;
            }
            return hwsResult;
        }

        /// <summary>
        /// Treats an empty string from CleanStaleCaches as success. A missing cache root also
        /// returns empty, so that case logs the success message too.
        /// </summary>
        internal static void ReportCleanup()
        {
            string error = CleanStaleCaches();

            if (error != "")
            {
                NorreVik.MainLog.WriteEntryWithId("Shared content cache load failed and legacy fallback also failed: " + error,
                    EventLogEntryType.Warning,
                    250);

                return;
            }

            NorreVik.MainLog.WriteEntryWithId("Shared content cache load completed successfully before legacy fallback.",
                EventLogEntryType.Information,
                621);
        }

        /// <summary>
        /// Returns "" on success or when the cache root does not exist, and otherwise the message
        /// of the exception that stopped the scan. Failures to delete individual files are logged,
        /// not returned.
        /// </summary>
        internal static string CleanStaleCaches()
        {
            SharedContentCacheFile cache = default(SharedContentCacheFile);
            string loadError = default(string);
            string error = "";
            try
            {
                // The root is Settings2.Description when it is set, otherwise a fixed default
                // directory, with "SharedContentCaches" appended.
                string cacheRoot = Path.Combine(string.IsNullOrEmpty(Settings2.Description) ? @"C:\ProgramData\ValnoTix Service" : Settings2.Description, "SharedContentCaches");
                if (!Directory.Exists(cacheRoot))
                {
                    return "";
                }
                string obsoleteFile = Path.Combine(cacheRoot, "SharedContentCache.xml");
                // A cache file sitting directly in the root is removed. A failed delete is logged
                // at Information level and the scan goes on.
                if (File.Exists(obsoleteFile))
                {
                    try
                    {
                        File.Delete(obsoleteFile);
                        NorreVik.MainLog.WriteEntryWithId("Deleted obsolete shared content cache file from setup-owned directory. DeletedFile=" +
                                    obsoleteFile + "; Directory=" + cacheRoot + ".",
                                    EventLogEntryType.Information, 621);
                    }
                    catch (Exception deleteException)
                    {
                        NorreVik.MainLog.WriteEntryWithId("Unable to delete obsolete shared content cache file from setup-owned directory. DeleteFailedFile=" +
                                    obsoleteFile + "; Error=" + deleteException.Message + ".",
                                    EventLogEntryType.Information, 621);
                    }
                }
                // Case-insensitive, matching the case-insensitive removal in ReplaceShareItems. It
                // collects labels from every rule entry of every shared list, skipping null entry
                // lists, null entries and empty labels.
                HashSet<string> knownShares = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ConnectionSettings settings in SharedLists.Items)
                {
                    if (settings.Entries == null)
                    {
                        continue;
                    }
                    foreach (RuleEntry entry in settings.Entries)
                    {
                        if (entry == null)
                        {
                            continue;
                        }
                        if (!string.IsNullOrEmpty(entry.Label))
                        {
                            knownShares.Add(entry.Label);
                        }
                    }
                }
                int count = 0;
                // Only immediate subfolders are scanned, and each is expected to hold its own
                // cache file. Subfolders without one are skipped.
                foreach (string directory in Directory.EnumerateDirectories(cacheRoot))
                {
                    string path = Path.Combine(directory, "SharedContentCache.xml");
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    // Unloadable files are deleted so the next run does not try them again. A
                    // failed delete is logged and the loop moves on to the next folder.
                    if (!SharedContentCacheLoader.TryLoad(path, out cache, out loadError) || cache == null)
                    {
                        try
                        {
                            File.Delete(path);
                            NorreVik.MainLog.WriteEntryWithId("Invalid shared content cache file found during setup-owned fallback. File=" + path +
                                        "; Error=" + loadError + "; Deleted.",
                                        EventLogEntryType.Warning, 250);
                        }
                        catch (Exception deleteException)
                        {
                            NorreVik.MainLog.WriteEntryWithId("Invalid shared content cache file found during setup-owned fallback. File=" + path +
                                        "; Error=" + loadError + "; DeleteFailed; DeleteError=" + deleteException.Message + ".",
                                        EventLogEntryType.Warning, 250);
                        }
                        continue;
                    }
                    // The share is taken from the ContentShare stored inside the file, not from
                    // the folder name. Caches for shares not among the known labels stay on disk
                    // and are not applied.
                    string contentShare = cache.ContentShare;
                    if (string.IsNullOrEmpty(contentShare) || !knownShares.Contains(contentShare))
                    {
                        continue;
                    }
                    // When Items is null no replace happens, so existing entries for that share
                    // stay. This differs from ImportShare, which replaces with an empty list.
                    if (cache.Items != null)
                    {
                        List<Item> shareItems = new List<Item>();
                        foreach (SharedContentCacheItem item in cache.Items)
                        {
                            Item item2 = ConvertItem(item, contentShare);
                            if (item2 != null)
                            {
                                // Items are collected first and swapped in under the lock below,
                                // replacing earlier entries for the same share.
                                shareItems.Add(item2);
                                // Summed across all applied shares and used only in the final log
                                // line.
                                count++;
                            }
                        }
                        // If two folders name the same share, the one enumerated later replaces
                        // the earlier one's items, yet count includes both. For example, 3 items
                        // and then 4 items leave 4 in AllItems and a logged count of 7.
                        ReplaceShareItems(contentShare, shareItems);
                    }
                }
                // Written even when count is zero, for example when no cache matched a known
                // share.
                NorreVik.MainLog.WriteEntryWithId("Applied setup-owned shared content cache fallback with " +
                            count + " entries from " +
                            cacheRoot + ".", EventLogEntryType.Information, 621);
            }
            catch (Exception ex)
            {
                // An exception ends the whole scan, but shares already replaced keep their new
                // entries.
                error = ex.Message;
            }
            return error;
        }
        #region Item

        /// <summary>
        /// A holder for six public fields with no behavior; each field stays null or false until
        /// set.
        /// </summary>
        private class PackageMetadata
        {
            #region Clsvars

            public string Id;

            public string Title;

            public string Source;

            public bool IsActive;

            public string Owner;

            public string Detail;

            #endregion Clsvars
        }

        #endregion Item

        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// One static instance created at type initialization. The methods below read no
            /// instance state, so this single object serves every caller.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Each static delegate field starts null. Of these, only AppvVersionSelector,
            /// MsixVersionSelector and MsixVersionKeySelector are assigned here, lazily, by the
            /// matching GetLatest methods.
            /// </summary>
            public static Func<Item, string> AppvItemIdSelector;

            public static Func<IGrouping<string, Item>, bool> HasMultipleAppvGroup;

            public static Func<IGrouping<string, Item>, string> AppvGroupKeySelector;

            public static Func<Item, string> AppvItemIdKeySelector;

            public static Func<Item, Version> AppvVersionSelector;

            public static Func<IGrouping<string, Item>, Item> LatestAppvItemSelector;

            public static Func<Item, bool> HasAppvDeployment;

            public static Predicate<Item> IsMsixUnhealthyPredicate;

            public static Func<Item, string> MsixNameSelector;

            public static Func<IGrouping<string, Item>, bool> HasMultipleMsixGroup;

            public static Func<IGrouping<string, Item>, string> MsixGroupKeySelector;

            public static Func<Item, string> MsixNameKeySelector;

            public static Func<Item, Version> MsixVersionSelector;

            public static Func<IGrouping<string, Item>, Item> LatestMsixItemSelector;

            public static Action<Item> RemoveMsixAction;

            public static Func<Item, string> MsixDisplayNameSelector;

            public static Func<IGrouping<string, Item>, bool> HasMultipleMsixEntries;

            public static Func<IGrouping<string, Item>, string> MsixEntryGroupKeySelector;

            public static Func<Item, string> MsixEntryNameSelector;

            public static Func<Item, Version> MsixVersionKeySelector;

            public static Func<IGrouping<string, Item>, Item> LatestMsixVersionSelector;

            public static Action<Item> ItemAction;

            public static Action<RuleEntry> ConfigEntryAction;

            public static Func<AppMaskItem, bool> MaskItemFilter;

            public static Func<AppMaskItem, string> MaskItemKeySelector;

            public static Func<AppControlItem, bool> ControlItemFilter;

            public static Func<AppControlItem, int> ControlItemRank;

            public static ThreadStart WorkerStart;

            public static Func<XElement, bool> IsXmlPackage;

            public static Func<XElement, bool> IsXmlFamily;

            public static Func<XElement, bool> IsXmlApplication;

            public static Func<XElement, bool> IsXmlTarget;

            public static Func<XElement, bool> IsXmlShare;

            public static Func<XElement, bool> IsXmlEntry;

            public static Func<Item, bool> IsItemValid;

            internal string GetAppvItemId(Item item)
            {
                return item.AppvItemId;
            }

            internal bool HasMultipleAppvItems(IGrouping<string, Item> group)
            {
                return group.Count() > 1;
            }

            internal string GetAppvGroupKey(IGrouping<string, Item> group)
            {
                return group.Key;
            }

            internal string GetAppvKey(Item item)
            {
                return item.AppvItemId;
            }

            internal Item GetLatestAppvItem(IGrouping<string, Item> group)
            {
                IGrouping<string, Item> items = group;
                Func<Item, Version> selector = AppvVersionSelector;
                if (selector == null)
                {
                    selector = (AppvVersionSelector = ((Item v) => new Version(v.AppvItemVersion)));
                }
                return items.OrderByDescending(selector).First();
            }

            internal Version GetAppvVersion(Item item)
            {
                return new Version(item.AppvItemVersion);
            }

            /// <summary>
            /// True only for a non-null item that is AppV content of item type "APPV Package" with
            /// both a non-blank deployment config file and a non-blank version id. Type checks
            /// ignore case.
            /// </summary>
            internal bool IsAppvDeployable(Item item)
            {
                if (item != null)
                {

                    if (string.Equals(item.Typeis, "Processed AppV Content", StringComparison.OrdinalIgnoreCase))
                    {

                        if (string.Equals(item.itemType, "APPV Package", StringComparison.OrdinalIgnoreCase))
                        {

                            if (!string.IsNullOrWhiteSpace(item.AppvDeploymentConfigFile))
                            {
                                return string.IsNullOrWhiteSpace(item.AppvItemVersionId) == false;

                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Only items whose target location equals "Internal", compared case-sensitively, are
            /// checked; all others return false without a health query. A Corrupted or Unhealthy
            /// state yields true.
            /// </summary>
            internal bool IsMsixUnhealthy(Item item)
            {
                if (item.MsixItemTargetLocation != "Internal")
                {
                    return false;
                }
                MsixHealthState hwsMsixHealthResult = StagingStateManager.GetHealth(item.MsixItemFullPackageName, true, false, true).State;
                if (hwsMsixHealthResult != MsixHealthState.Corrupted)
                {
                    return hwsMsixHealthResult == MsixHealthState.Unhealthy;
                }
                return true;
            }

            internal string GetMsixName(Item item)
            {
                return item.MsixItemName;
            }

            internal bool HasMultipleMsixItems(IGrouping<string, Item> group)
            {
                return group.Count() > 1;
            }

            internal string GetMsixGroupKey(IGrouping<string, Item> group)
            {
                return group.Key;
            }

            internal string GetMsixNameKey(Item item)
            {
                return item.MsixItemName;
            }

            /// <summary>
            /// Same ordering as GetLatestAppvItem but parses MsixItemVersion, so a malformed MSIX
            /// version throws here too.
            /// </summary>
            internal Item GetLatestMsixItem(IGrouping<string, Item> group)
            {
                IGrouping<string, Item> items = group;
                Func<Item, Version> selector = MsixVersionSelector;
                if (selector == null)
                {
                    selector = (MsixVersionSelector = ((Item v) => new Version(v.MsixItemVersion)));
                }
                return items.OrderByDescending(selector).First();
            }

            internal Version GetMsixVersion(Item item)
            {
                return new Version(item.MsixItemVersion);
            }

            /// <summary>
            /// Acts only when TryBegin succeeds for the full package name. The finally calls
            /// Complete even after the early return or if RunDeploymentFlow throws, so every
            /// successful TryBegin is paired with one Complete.
            /// </summary>
            internal void RemoveMsixPackage(Item item)
            {
                if (StagingStateManager.TryBegin(item.MsixItemFullPackageName, "CheckMe"))
                {
                    try
                    {
                        // Deployment runs only when the cached package file is present; otherwise
                        // the item is logged and left alone.
                        if (ServiceFileManager.FileExists(item.Path))
                        {
                            PackageDeployer.RunDeploymentFlow(item.MsixItemFullPackageName, null, item.Path, true, true);
                            return;

                        }

                        NorreVik.ClientLog.WriteEntryWithId("Skipping uninstall path due to missing content cache file. Missing file=" +
                                    item.Path + ".",
                                    EventLogEntryType.Warning, 622);
                    }
                    finally
                    {
                        StagingStateManager.Complete(item.MsixItemFullPackageName);
                    }
                    return;
                }
                // Reached only when TryBegin declines, and in that case no deployment or Complete
                // call happens.
                NorreVik.ClientLog.WriteEntryWithId("Skipping uninstall path for this MSIX because versions installed is less then 2. MSIX=" +
                            item.MsixItemFullPackageName + ".",
                            EventLogEntryType.Warning, 623);
            }

            /// <summary>
            /// Returns the same value as GetMsixName and GetMsixEntryName.
            /// </summary>
            internal string ConfigValues(Item item)
            {
                return item.MsixItemName;
            }

            /// <summary>
            /// Count() walks the group's elements, so a group of one returns false and is left out
            /// of any duplicate handling.
            /// </summary>
            internal bool HasMultipleMsixEntriesGroup(IGrouping<string, Item> group)
            {
                return group.Count() > 1;
            }

            internal string GetMsixEntryKey(IGrouping<string, Item> group)
            {
                return group.Key;
            }

            internal string GetMsixEntryName(Item item)
            {
                return item.MsixItemName;
            }

            /// <summary>
            /// Works like GetLatestMsixItem but caches its selector in a separate field,
            /// MsixVersionKeySelector.
            /// </summary>
            internal Item GetLatestMsixVersionItem(IGrouping<string, Item> group)
            {
                IGrouping<string, Item> items = group;
                Func<Item, Version> selector = MsixVersionKeySelector;
                if (selector == null)
                {
                    selector = (MsixVersionKeySelector = ((Item v) => new Version(v.MsixItemVersion)));
                }
                return items.OrderByDescending(selector).First();
            }

            /// <summary>
            /// Parses with Version, so null or malformed MsixItemVersion values throw instead of
            /// returning a default.
            /// </summary>
            internal Version GetMsixVersionValue(Item item)
            {
                return new Version(item.MsixItemVersion);
            }
        }
    }
    #endregion Port of Extensions
}
