using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Windows.Management.Deployment;

namespace NorreVik
{
    internal static partial class AppControlDeployer
    {
        internal static List<string> ExcludedPaths = new List<string>();
        internal static bool ForceRefresh = false;
        internal static bool CleanupRunning = false;
        internal static List<Item> AllItems = new List<Item>();
        internal static readonly SemaphoreSlim ReloadGate = new SemaphoreSlim(1, 1);

        internal static bool HasChanged = false;

        private static readonly object StateLock = new object();
        private static readonly object SyncRoot = new object();
        private static DateTime LastScanUtc = DateTime.MinValue;
        private static readonly HashSet<string> KnownShares = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromSeconds((double)ConstantTable.e(19));

        private static bool IsScanning = false;
        private static bool IsEnabled = false;

        internal static string GetCacheFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            // The path is lowercased before hashing so that paths differing only in case map to
            // the same cache folder.
            string lowerPath = path.ToLowerInvariant();
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                // Only the first 8 hash bytes are used. After dropping separators and lowercasing,
                // that gives 16 hex characters.
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(lowerPath)), 0, 8)
                    .Replace(ResourceStringTable.GetString(29667), "")
                    .ToLowerInvariant();
            }
            string name = SanitizeName(path);
            // The readable segment is prefixed when present. A path whose last segment has no
            // usable characters gets a hash-only folder name.
            string folderName = string.IsNullOrEmpty(name) ? hash : (name + ResourceStringTable.GetString(29655) + hash);
            return Path.Combine(string.IsNullOrEmpty(Settings2.Description) ? ResourceStringTable.GetString(29643) : Settings2.Description, ResourceStringTable.GetString(29596), folderName, ResourceStringTable.GetString(29585));
        }

        private static string SanitizeName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            char[] trimChars = new char[2];
            trimChars[0] = '/';
            trimChars[1] = Path.DirectorySeparatorChar;
            // Trailing separators are trimmed first so that "a/b/" yields "b" rather than an empty
            // segment.
            string trimmed = path.TrimEnd(trimChars);
            int slashIndex = trimmed.LastIndexOf('/');
            int separatorIndex = trimmed.LastIndexOf(Path.DirectorySeparatorChar);
            int lastIndex = Math.Max(slashIndex, separatorIndex);
            string lastSegment = (lastIndex >= 0) ? trimmed.Substring(lastIndex + 1) : trimmed;
            StringBuilder builder = new StringBuilder(lastSegment.Length);
            foreach (char character in lastSegment)
            {
                // Only letters, digits, '_' and '-' are kept. For example, "My App (x64)" becomes
                // "MyAppx64".
                if (char.IsLetterOrDigit(character) || character == '_' || character == '-')
                {
                    builder.Append(character);
                }
            }
            string name = builder.ToString();
            if (name.Length > ConstantTable.e(310))
            {
                name = name.Substring(0, ConstantTable.e(310));
            }
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return null;
        }

        internal static Item FindNewerMsixItem(string name, string version, List<Item> items)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(version))
            {
                return null;
            }
            if (items == null || items.Count == 0)
            {
                return null;
            }
            Version requestedVersion;
            try
            {
                requestedVersion = new Version(version);
            }
            catch
            {
                return null;
            }
            foreach (Item item in items)
            {
                if (item == null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(item.MsixItemName))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(item.MsixItemVersion))
                {
                    continue;
                }
                if (!string.Equals(item.MsixItemName, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Version itemVersion;
                try
                {
                    itemVersion = new Version(item.MsixItemVersion);
                }
                catch
                {
                    continue;
                }
                // This returns the first match in list order, not the highest version. Any version
                // greater than or equal to the requested one is enough. For example, with 1.0.5
                // requested, the list [1.0.0, 1.2.0, 3.0.0] yields 1.2.0.
                if (itemVersion >= requestedVersion)
                {
                    return item;
                }
            }
            return null;
        }

        internal static string GetPackageIdentityKey(string packageFullName)
        {
            if (string.IsNullOrEmpty(packageFullName))
            {
                return null;
            }
            string[] parts = packageFullName.Split('_');
            // Full names must have exactly five underscore-separated fields. Any other count
            // yields null, and callers treat null as no match.
            if (parts.Length != 5)
            {
                return null;
            }
            return parts[0] + ResourceStringTable.GetString(29544) + parts[4];
        }

        internal static Version GetPackageVersion(string packageFullName)
        {
            if (string.IsNullOrEmpty(packageFullName))
            {
                return null;
            }
            string[] parts = packageFullName.Split('_');
            if (parts.Length != 5)
            {
                return null;
            }
            Version version;
            // The version is field 1 of the full name. An unparseable version gives null rather
            // than throwing.
            if (!Version.TryParse(parts[1], out version))
            {
                return null;
            }
            return version;
        }

        internal static bool AppSettings(string packageFullName, string otherFullName)
        {
            string identityKey = GetPackageIdentityKey(packageFullName);
            // Both names must share the same identity key built from fields 0 and 4 of a five-part
            // full name. A name that does not split into exactly five parts is never considered
            // newer.
            if (identityKey == null || !string.Equals(identityKey, GetPackageIdentityKey(otherFullName), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Version version = GetPackageVersion(packageFullName);
            Version otherVersion = GetPackageVersion(otherFullName);
            if (version != null && otherVersion != null)
            {
                return version > otherVersion;
            }
            return false;
        }

        internal static string FindInstalledPackage(string packageFullName)
        {
            string identityKey = GetPackageIdentityKey(packageFullName);
            if (identityKey == null)
            {
                return null;
            }
            try
            {
                PackageManager packageManager = new PackageManager();
                string bestMatch = null;
                foreach (Windows.ApplicationModel.Package package in packageManager.FindPackages(identityKey))
                {
                    try
                    {
                        if (package.IsFramework || package.IsResourcePackage)
                        {
                            continue;
                        }
                        string candidate = package.Id.FullName;
                        // A candidate must be strictly newer than the requested package and
                        // strictly newer than the current best match. Equal versions never replace
                        // bestMatch. Because the comparison is by version, enumeration order does
                        // not matter.
                        if (!AppSettings(candidate, packageFullName))
                        {
                            continue;
                        }
                        if (bestMatch != null && !AppSettings(candidate, bestMatch))
                        {
                            continue;
                        }
                        DirectoryInfo packageDirectory = new DirectoryInfo(ServiceBootstrap.AdapterName + ResourceStringTable.GetString(29496) + candidate);
                        // Packages whose install folder is missing or marked Offline are skipped.
                        // Such content is not available locally.
                        if (!packageDirectory.Exists || packageDirectory.Attributes.HasFlag(FileAttributes.Offline))
                        {
                            continue;
                        }
                        if (!StagingStateManager.GetHealth(candidate, true, false, false).NeedsAttention)
                        {
                            continue;
                        }
                        bestMatch = candidate;
                    }
                    catch
                    {
                    }
                }
                return bestMatch;
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(29879) + packageFullName + ResourceStringTable.GetString(29820) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(385));
                return null;
            }
        }

        internal static bool ProcessPackage(string path)
        {
            // The directory is hidden before the shared folder check runs.
            HideDirectory(path);
            return AppAttachManager.CheckSharedFolderDirectory(path);
        }

        internal static Item FindNewerAppvItem(string appvItemId, string version, List<Item> items)
        {
            if (string.IsNullOrEmpty(appvItemId) || string.IsNullOrEmpty(version))
            {
                return null;
            }
            if (items == null || items.Count == 0)
            {
                return null;
            }
            Version requestedVersion;
            try
            {
                requestedVersion = new Version(version);
            }
            catch
            {
                return null;
            }
            foreach (Item item in items)
            {
                if (item == null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(item.AppvItemId))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(item.AppvItemVersion))
                {
                    continue;
                }
                if (!string.Equals(item.AppvItemId, appvItemId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Version itemVersion;
                try
                {
                    itemVersion = new Version(item.AppvItemVersion);
                }
                catch
                {
                    continue;
                }
                // This is the same rule as FindNewerMsixItem: the first item at an equal or
                // greater version wins, and unparseable versions are skipped.
                if (itemVersion >= requestedVersion)
                {
                    return item;
                }
            }
            return null;
        }

        internal static void LocalStore()
        {
            bool isFlagged = default(bool);
            List<Item> items = new List<Item>();
            List<Item> publishedItems = new List<Item>();
            publishedItems = GetPublishedItems();
            foreach (ConnectionSettings settings in SharedLists.Items)
            {
                try
                {
                    // Under these licence terms only the first entry of each connection is kept.
                    // The trimming mutates settings.Entries in place, so the shared configuration
                    // itself loses the extra entries.
                    if (LicenseChecker.IsLicensed || LicenseChecker.CustomerName == ResourceStringTable.GetString(30928))
                    {
                        if (settings.Entries.Count > 1)
                        {
                            try
                            {
                                RuleEntry firstEntry = settings.Entries.FirstOrDefault();
                                settings.Entries.Clear();
                                settings.Entries.Add(firstEntry);
                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(30915) + firstEntry.Label, EventLogEntryType.Warning, ConstantTable.e(339));
                            }
                            catch (Exception ex)
                            {
                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(31716) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(386));
                            }
                        }
                    }
                    if (settings.Entries.Count > 0)
                    {
                        foreach (RuleEntry entry in settings.Entries)
                        {
                            ContentShareFilter filter = new ContentShareFilter();
                            filter.TargetShare = entry;
                            if (filter.TargetShare.IsActive)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(31644) + filter.TargetShare.Label, EventLogEntryType.Information, ConstantTable.e(387));
                                if (ServiceFileManager.DirectoryExists(filter.TargetShare.Label))
                                {
                                    try
                                    {
                                        // Items come from the shared AllItems catalogue; an error
                                        // here is caught just below, and only this share is
                                        // skipped.
                                        List<Item> shareItems = AllItems.Where(filter.MatchesContentShare).ToList();
                                        items.AddRange(shareItems);
                                    }
                                    catch (Exception ex)
                                    {
                                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(31593) + filter.TargetShare.Label + ResourceStringTable.GetString(31532) + ex.Message, EventLogEntryType.Error, ConstantTable.e(337));
                                    }
                                }
                                else
                                {
                                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(31518) + filter.TargetShare.Label, EventLogEntryType.Warning, ConstantTable.e(388));
                                }
                            }
                            else
                            {
                                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(31376) + filter.TargetShare.Label, EventLogEntryType.Information, ConstantTable.e(389));
                            }
                        }
                    }
                    else
                    {
                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(21608) + settings.Host, EventLogEntryType.Information, ConstantTable.e(390));
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(22421) + settings.Endpoint + ResourceStringTable.GetString(22753) + ex.Message, EventLogEntryType.Error, ConstantTable.e(338));
                }
            }
            // Published items are removed by version id first. Then any item whose App-V id
            // already has an equal or newer published version is dropped. Both steps are skipped
            // when either list is empty.
            if (items.Count > 0 && publishedItems.Count > 0)
            {
                foreach (Item publishedItem in publishedItems)
                {
                    RemovalFilter removalFilter = new RemovalFilter();
                    removalFilter.Reference = publishedItem;
                    try
                    {
                        items.RemoveAll(removalFilter.MatchesVersionId);
                    }
                    catch (Exception ex)
                    {
                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(23285) + ex.Message, EventLogEntryType.Error, ConstantTable.e(332));
                    }
                }
            }
            if (items.Count > 0 && publishedItems.Count > 0)
            {
                ItemListMatcher superseded = new ItemListMatcher();
                superseded.Items = new List<Item>();
                foreach (Item item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(item.AppvItemId))
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(item.AppvItemVersion))
                    {
                        continue;
                    }
                    // A published version that is equal counts as superseding. So an item already
                    // published at version 2.0 is dropped, the same as when version 2.1 is
                    // published.
                    Item newerItem = FindNewerAppvItem(item.AppvItemId, item.AppvItemVersion, publishedItems);
                    if (newerItem != null)
                    {
                        superseded.Items.Add(item);
                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(23223) + item.AppvItemName + ResourceStringTable.GetString(23189) + item.AppvItemVersion + ResourceStringTable.GetString(23191) + item.AppvItemId + ResourceStringTable.GetString(23093) + newerItem.AppvItemVersion + ResourceStringTable.GetString(24045) + newerItem.AppvItemVersionId + ResourceStringTable.GetString(23961), EventLogEntryType.Information, ConstantTable.e(391));
                    }
                }
                if (superseded.Items.Count > 0)
                {
                    // Superseded items are collected first and removed afterwards, because
                    // removing from items inside the foreach over it would throw.
                    items.RemoveAll(superseded.ContainsItem);
                }
            }
            ServiceFileManager.CheckReportFile();
            if (items.Count > 0 && File.Exists(ServiceFileManager.ReportFilePath))
            {
                try
                {
                    XmlDocument document = new XmlDocument();
                    // With the resolver cleared, external entities and DTDs in the report file are
                    // not fetched while it loads.
                    document.XmlResolver = null;
                    document.Load(ServiceFileManager.ReportFilePath);
                    XmlNode root = document.SelectSingleNode(ResourceStringTable.GetString(23956));
                    if (root != null)
                    {
                        XmlNodeList nodes = root.SelectNodes(ResourceStringTable.GetString(23948));
                        if (nodes.Count > 0)
                        {
                            foreach (XmlNode node in nodes)
                            {
                                XmlItemMatcher matcher = new XmlItemMatcher();
                                matcher.Node = node;
                                if (matcher.Node.SelectSingleNode(ResourceStringTable.GetString(23940)) != null)
                                {
                                    // Only nodes carrying the child selected by string 23940 are
                                    // evaluated. A flagged node first logs a warning if any item
                                    // matches its first version node, and then removes the items
                                    // matching its second version node.
                                    isFlagged = ReportNodeFilter.IsExcluded(matcher.Node);
                                    if (isFlagged && items.Count > 0)
                                    {
                                        if (items.Any(matcher.MatchesFirstVersionNode))
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(23857) + matcher.Node.SelectSingleNode(ResourceStringTable.GetString(23705)).InnerText + ResourceStringTable.GetString(16589) + matcher.Node.SelectSingleNode(ResourceStringTable.GetString(17015)).InnerText + ResourceStringTable.GetString(17001) + matcher.Node.SelectSingleNode(ResourceStringTable.GetString(23940)).InnerText, EventLogEntryType.Warning, ConstantTable.e(103));
                                        }
                                        items.RemoveAll(matcher.MatchesSecondVersionNode);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(16990), EventLogEntryType.Warning, ConstantTable.e(345));
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(16924) + ex.Message, EventLogEntryType.Error, ConstantTable.e(333));
                }
            }
            if (items.Count > 0)
            {
                try
                {
                    List<string> duplicateIds = items
                        .GroupBy(DelegateCache.Instance.GetAppvItemId)
                        .Where(DelegateCache.Instance.HasMultipleAppvItems)
                        .Select(DelegateCache.Instance.GetAppvGroupKey)
                        .ToList();
                    if (duplicateIds.Count > 0)
                    {
                        StringBuilder message = new StringBuilder();
                        message.Append(ResourceStringTable.GetString(17893)).AppendLine();
                        foreach (string duplicateId in duplicateIds)
                        {
                            message.Append(duplicateId).AppendLine();
                        }
                        NorreVik.SessionLog.WriteEntryWithId(message.ToString(), EventLogEntryType.Information, ConstantTable.e(392));
                        // Only when some App-V id occurs more than once is the list regrouped,
                        // keeping one item per key. If regrouping throws, the pre-grouping list is
                        // still deployed.
                        items = items
                            .GroupBy(DelegateCache.Instance.GetAppvKey)
                            .Select(DelegateCache.Instance.GetLatestAppvItem)
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(17706) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(354));
                }
            }
            if (items.Count > 0)
            {
                if (LicenseChecker.IsLicensed || LicenseChecker.CustomerName == ResourceStringTable.GetString(30928))
                {
                    // The licence terms here cap deployment at the first three items, in list
                    // order after filtering.
                    if (items.Count > 3)
                    {
                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(17663), EventLogEntryType.Warning, ConstantTable.e(351));
                        items = items.Take(3).ToList();
                    }
                }
                NorreVik.SessionLog.WriteEntryWithId(items.Count.ToString() + ResourceStringTable.GetString(18405), EventLogEntryType.Information, ConstantTable.e(393));
                foreach (Item item in items)
                {
                    RunScriptFile(item.Path);
                }
            }
            else
            {
                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(18369), EventLogEntryType.Information, ConstantTable.e(394));
            }
        }
    }
}
