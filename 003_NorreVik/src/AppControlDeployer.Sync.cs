/*
 * Runs one sync pass that works out which MSIX items to remove and which items to attach, then
 * acts on both lists. It first gathers agent items from a scanned directory and then walks every
 * configured share entry. From each entry it collects items into a removal list and, under session
 * and telemetry conditions, an attach list. Each list then goes through the same filters: drop
 * items an agent item covers, drop items superseded by a newer agent version, drop items excluded
 * by the XML report, collapse duplicate names and cap the count. What remains is handed to
 * parallel delegates, with removal always finishing before any attach work starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Windows.Management.Deployment;

namespace NorreVik
{
    internal static partial class AppControlDeployer
    {
        internal static void RunSync()
        {
            // Removal candidates, filled from each share entry through MatchesShareAsPrimary and
            // narrowed step by step below.
            List<Item> list = new List<Item>();
            // Attach candidates, filled only when the telemetry, user and session mode checks in
            // the entry loop all pass.
            List<Item> attachItems = new List<Item>();
            PackageDeployer.CleanupStagedPackages();
            // Agent items are installed and then pruned before any share is read, so every later
            // comparison against agentItems sees only items that IsMsixUnhealthy did not reject.
            List<Item> agentItems = ScanDirectories(ResourceStringTable.GetString(90969), false);
            RuntimeInstaller.InstallPendingItems(agentItems, ResourceStringTable.GetString(90969));
            // RemoveAll drops each agent item for which IsMsixUnhealthy returns true.
            agentItems.RemoveAll(DelegateCache.Instance.IsMsixUnhealthy);

            // Each settings object has its own try block, so one faulty configuration is logged
            // with its Endpoint and the loop goes on to the next.
            foreach (ConnectionSettings settings in SharedLists.Items)
            {
                try
                {
                    // When IsLicensed is set, a settings object with two or more entries is cut
                    // down to its first entry. Because Count is above 1 here, FirstOrDefault never
                    // returns null. The Entries collection is changed in place on the shared item,
                    // so the trimming lasts beyond this call.
                    if (LicenseChecker.IsLicensed && settings.Entries.Count > 1)
                    {
                        try
                        {
                            RuleEntry firstEntry = settings.Entries.FirstOrDefault();
                            settings.Entries.Clear();
                            settings.Entries.Add(firstEntry);
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(90953) + firstEntry.Label, EventLogEntryType.Warning, ConstantTable.e(435));
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(90738) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(436));
                        }
                    }

                    // A settings object with no entries adds nothing to either list and only logs
                    // its Host.
                    if (settings.Entries.Count > 0)
                    {
                        foreach (RuleEntry entry in settings.Entries)
                        {
                            // A new matcher per entry carries that entry into the predicate
                            // methods that are passed to Where below.
                            ShareTypeMatcher matcher = new ShareTypeMatcher();
                            matcher.TargetShare = entry;
                            // An inactive entry is skipped before the directory check, so it adds
                            // nothing to the removal list or the attach list.
                            if (!matcher.TargetShare.IsActive)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(91842) + matcher.TargetShare.Label, EventLogEntryType.Information, ConstantTable.e(439));
                                continue;
                            }

                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(90666) + matcher.TargetShare.Label, EventLogEntryType.Information, ConstantTable.e(437));
                            // If the entry's Label is not an existing directory, the entry is
                            // skipped with a warning and neither list is filled from it.
                            if (!ServiceFileManager.DirectoryExists(matcher.TargetShare.Label))
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(91909) + matcher.TargetShare.Label, EventLogEntryType.Warning, ConstantTable.e(443));
                                continue;
                            }

                            try
                            {
                                // Only items from AllItems that match this entry as primary are
                                // added. If an item matches several entries, it is added once for
                                // each, and the grouping step further down is where same-named
                                // items are reduced to one.
                                List<Item> shareItems = AllItems.Where(matcher.MatchesShareAsPrimary).ToList();
                                list.AddRange(shareItems);
                            }
                            catch (Exception ex)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(91638), matcher.TargetShare.Label, ResourceStringTable.GetString(91574), ex.Message), EventLogEntryType.Error, ConstantTable.e(438));
                            }

                            // The attach branch is chosen in order. Telemetry off, the active user
                            // equal to a fixed name (compared case-insensitively), or the session
                            // mode equal to a fixed value each log their own message and skip
                            // secondary matching. Only when all three tests pass does the else-if
                            // branch run.
                            if (!Settings2.IsTelemetryOn)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92010), EventLogEntryType.Information, ConstantTable.e(442));
                            }
                            else if (string.Equals(NorreVik.ActiveUser, ResourceStringTable.GetString(91481), StringComparison.OrdinalIgnoreCase))
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(91479), EventLogEntryType.Information, ConstantTable.e(439));
                            }
                            else if (NorreVik.SessionMode != ResourceStringTable.GetString(91294))
                            {
                                try
                                {
                                    // A failure here is caught and logged on its own, so the items
                                    // already added to the removal list for this entry are kept.
                                    List<Item> shareAttachItems = AllItems.Where(matcher.MatchesShareAsSecondary).ToList();
                                    attachItems.AddRange(shareAttachItems);
                                }
                                catch (Exception ex)
                                {
                                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(91286), matcher.TargetShare.Label, ResourceStringTable.GetString(91574), ex.Message), EventLogEntryType.Error, ConstantTable.e(440));
                                }
                            }
                            else
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92099), EventLogEntryType.Information, ConstantTable.e(441));
                            }
                        }
                    }
                    else
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(91737) + settings.Host, EventLogEntryType.Information, ConstantTable.e(439));
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(92637), settings.Endpoint, ResourceStringTable.GetString(92585), ex.Message), EventLogEntryType.Error, ConstantTable.e(444));
                }
            }

            // This step runs only when both lists have items. For each agent item, removal
            // candidates whose package name matches it are dropped. An exception for one agent
            // item skips only that agent item's removals.
            if (list.Count > 0 && agentItems.Count > 0)
            {
                foreach (Item agentItem in agentItems)
                {
                    PackageNameMatcher nameMatcher = new PackageNameMatcher();
                    nameMatcher.Reference = agentItem;
                    try
                    {
                        list.RemoveAll(nameMatcher.MatchesPackageName);
                    }
                    catch (Exception ex)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92579) + ex.Message, EventLogEntryType.Error, ConstantTable.e(445));
                    }
                }
            }

            // Superseded items are first collected into the matcher's Items and removed after the
            // loop ends. Calling list.RemoveAll inside a foreach over list would change the
            // collection while it is being enumerated and throw.
            if (list.Count > 0 && agentItems.Count > 0)
            {
                ItemListContainsMatcher supersededItems = new ItemListContainsMatcher();
                supersededItems.Items = new List<Item>();
                foreach (Item item in list)
                {
                    // Items without an MSIX name or version are never looked up, so they can't be
                    // marked superseded and stay in the list.
                    if (item != null && !string.IsNullOrEmpty(item.MsixItemName) && !string.IsNullOrEmpty(item.MsixItemVersion))
                    {
                        // A non-null result means FindNewerMsixItem found an entry among the agent
                        // items for this name and version. The log records both versions and that
                        // entry's full package name.
                        Item newerItem = FindNewerMsixItem(item.MsixItemName, item.MsixItemVersion, agentItems);
                        if (newerItem != null)
                        {
                            supersededItems.Items.Add(item);
                            NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(92512), item.MsixItemName, ResourceStringTable.GetString(92489), item.MsixItemVersion, ResourceStringTable.GetString(92491), newerItem.MsixItemVersion, ResourceStringTable.GetString(92465), newerItem.MsixItemFullPackageName, ResourceStringTable.GetString(92401)), EventLogEntryType.Information, ConstantTable.e(446));
                        }
                    }
                }
                if (supersededItems.Items.Count > 0)
                {
                    list.RemoveAll(supersededItems.ContainsListItem);
                }
            }

            // CheckReportFile runs before the existence test, so the report path is checked again
            // just before the file is read.
            ServiceFileManager.CheckReportFile();
            if (list.Count > 0 && File.Exists(ServiceFileManager.ReportFilePath))
            {
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(ServiceFileManager.ReportFilePath);
                    // If the root node is missing, a warning is logged and the removal list is not
                    // changed by the report.
                    XmlNode rootNode = xmlDocument.SelectSingleNode(ResourceStringTable.GetString(92396));
                    if (rootNode != null)
                    {
                        XmlNodeList nodeList = rootNode.SelectNodes(ResourceStringTable.GetString(92388));
                        if (nodeList.Count > 0)
                        {
                            foreach (XmlNode xmlNode in nodeList)
                            {
                                XmlPackageNameMatcher nodeMatcher = new XmlPackageNameMatcher();
                                nodeMatcher.Node = xmlNode;
                                bool isExcluded = ReportNodeFilter.IsExcluded(nodeMatcher.Node);
                                // A report node is used only when both child nodes are present,
                                // ReportNodeFilter marks it excluded and candidates remain. The
                                // Count test stops the work once earlier nodes have emptied the
                                // list.
                                if (nodeMatcher.Node.SelectSingleNode(ResourceStringTable.GetString(92380)) != null
                                    && nodeMatcher.Node.SelectSingleNode(ResourceStringTable.GetString(92372)) != null
                                    && isExcluded
                                    && list.Count > 0)
                                {
                                    // The warning depends on MatchesFirstPackageNode, but removal
                                    // uses MatchesSecondPackageNode and runs whether or not the
                                    // warning was written.
                                    if (list.Any(nodeMatcher.MatchesFirstPackageNode))
                                    {
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92356) + nodeMatcher.Node.SelectSingleNode(ResourceStringTable.GetString(92372)).InnerText, EventLogEntryType.Warning, ConstantTable.e(447));
                                    }
                                    list.RemoveAll(nodeMatcher.MatchesSecondPackageNode);
                                }
                            }
                        }
                    }
                    else
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92283), EventLogEntryType.Warning, ConstantTable.e(448));
                    }
                }
                catch (Exception ex)
                {
                    // Any XML load or query error is logged and the list keeps whatever removals
                    // were already applied before the error.
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92213) + ex.Message, EventLogEntryType.Error, ConstantTable.e(449));
                }
            }

            if (list.Count > 0)
            {
                try
                {
                    // Collects the name keys of groups that GetMsixName puts together and
                    // HasMultipleMsixItems accepts. All of these names go into one log entry under
                    // a heading.
                    List<string> duplicateNames = list
                        .GroupBy(new Func<Item, string>(DelegateCache.Instance.GetMsixName))
                        .Where(new Func<IGrouping<string, Item>, bool>(DelegateCache.Instance.HasMultipleMsixItems))
                        .Select(new Func<IGrouping<string, Item>, string>(DelegateCache.Instance.GetMsixGroupKey))
                        .ToList();
                    if (duplicateNames.Count > 0)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.Append(ResourceStringTable.GetString(93182)).AppendLine();
                        foreach (string name in duplicateNames)
                        {
                            stringBuilder.Append(name).AppendLine();
                        }
                        NorreVik.ClientLog.WriteEntryWithId(stringBuilder.ToString(), EventLogEntryType.Information, ConstantTable.e(3));
                        // The list is grouped again with GetMsixNameKey and GetLatestMsixItem
                        // picks one item per group. Because list is reassigned only after ToList
                        // succeeds, an exception leaves the list as it was before deduplication.
                        list = list
                            .GroupBy(new Func<Item, string>(DelegateCache.Instance.GetMsixNameKey))
                            .Select(new Func<IGrouping<string, Item>, Item>(DelegateCache.Instance.GetLatestMsixItem))
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(93017) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(450));
                }
            }

            if (list.Count > 0)
            {
                // When IsLicensed is set or CustomerName equals a fixed value, more than three
                // candidates are cut down with Take(3). For example, five items become the first
                // three in their current order, and a warning is logged.
                if ((LicenseChecker.IsLicensed || LicenseChecker.CustomerName == ResourceStringTable.GetString(92974)) && list.Count > 3)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92960), EventLogEntryType.Warning, ConstantTable.e(451));
                    list = list.Take(3).ToList();
                }
                NorreVik.ClientLog.WriteEntryWithId(list.Count.ToString() + ResourceStringTable.GetString(92697), EventLogEntryType.Information, ConstantTable.e(452));
                // Parallel.ForEach runs RemoveMsixPackage on several items at once and returns
                // only after all of them finish. So RemoveUnusedPackages always runs after every
                // removal call.
                Parallel.ForEach<Item>(list, new Action<Item>(DelegateCache.Instance.RemoveMsixPackage));
                AppAttachManager.RemoveUnusedPackages();
            }
            else
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(93449), EventLogEntryType.Information, ConstantTable.e(453));
            }

            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(93413), EventLogEntryType.Information, ConstantTable.e(381));
            // The attach phase repeats the telemetry and session mode gate. With telemetry off or
            // that session mode, the method ends after removal, whatever attachItems holds.
            if (!Settings2.IsTelemetryOn || NorreVik.SessionMode == ResourceStringTable.GetString(91294))
            {
                return;
            }

            // The loop walks a copy made by ToList so items can be removed from attachItems inside
            // it. Any item for which EnsureAttachMetadata returns false is dropped.
            foreach (Item item in attachItems.ToList())
            {
                if (!EnsureAttachMetadata(item))
                {
                    attachItems.Remove(item);
                }
            }

            if (attachItems.Count > 0)
            {
                // Installed packages are read once and checked against every attach candidate.
                List<KeyValueEntry> installedPackages = GetInstalledPackages();
                // A copy is iterated again because matched items are removed from attachItems
                // inside the loop.
                foreach (Item item in attachItems.ToList())
                {
                    VolumeGuidMatcher guidMatcher = new VolumeGuidMatcher();
                    guidMatcher.Reference = item;
                    if (installedPackages.Count > 0)
                    {
                        try
                        {
                            // An item is dropped only when its volume GUID is among the installed
                            // entries and PackageManager.FindPackage also returns a package for
                            // its full name. A GUID match with no registered package is only
                            // logged and the item stays.
                            if (installedPackages.Any(guidMatcher.MatchesVolumeGuid))
                            {
                                if (new PackageManager().FindPackage(guidMatcher.Reference.MsixItemFullPackageName) != null)
                                {
                                    attachItems.Remove(guidMatcher.Reference);
                                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(93381), guidMatcher.Reference.AppAttachDiskpath, ResourceStringTable.GetString(94111), guidMatcher.Reference.AppAttachVolumeGuid.ToLower()), EventLogEntryType.Information, ConstantTable.e(454));
                                }
                                else
                                {
                                    NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(94093), guidMatcher.Reference.AppAttachDiskpath, ResourceStringTable.GetString(93996), guidMatcher.Reference.MsixItemFullPackageName, ResourceStringTable.GetString(93991)), EventLogEntryType.Information, ConstantTable.e(455));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(82089) + ex.Message, EventLogEntryType.Error, ConstantTable.e(456));
                        }
                    }
                    else
                    {
                        // With no installed packages at all, each candidate gets a warning and is
                        // kept for attaching.
                        NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(113438), guidMatcher.Reference.AppAttachDiskpath, ResourceStringTable.GetString(113322)), EventLogEntryType.Warning, ConstantTable.e(457));
                    }
                }
            }

            // Same superseded check as the removal list, against the same agent items. Here it
            // uses ItemSetMatcher, and removal again waits until the loop has finished.
            if (attachItems.Count > 0 && agentItems.Count > 0)
            {
                ItemSetMatcher supersededAttachItems = new ItemSetMatcher();
                supersededAttachItems.Items = new List<Item>();
                foreach (Item item in attachItems)
                {
                    // Candidates missing a name or version skip the lookup and stay in the attach
                    // list.
                    if (item != null && !string.IsNullOrEmpty(item.MsixItemName) && !string.IsNullOrEmpty(item.MsixItemVersion))
                    {
                        Item newerItem = FindNewerMsixItem(item.MsixItemName, item.MsixItemVersion, agentItems);
                        if (newerItem != null)
                        {
                            supersededAttachItems.Items.Add(item);
                            NorreVik.ClientLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(113172), item.MsixItemName, ResourceStringTable.GetString(92489), item.MsixItemVersion, ResourceStringTable.GetString(92491), newerItem.MsixItemVersion, ResourceStringTable.GetString(92465), newerItem.MsixItemFullPackageName, ResourceStringTable.GetString(92401)), EventLogEntryType.Information, ConstantTable.e(458));
                        }
                    }
                }
                if (supersededAttachItems.Items.Count > 0)
                {
                    attachItems.RemoveAll(supersededAttachItems.ContainsSetItem);
                }
            }

            // CheckReportFile runs again here, so the attach filter reads the report as it is at
            // this point and not a copy loaded earlier.
            ServiceFileManager.CheckReportFile();
            if (attachItems.Count > 0 && File.Exists(ServiceFileManager.ReportFilePath))
            {
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(ServiceFileManager.ReportFilePath);
                    XmlNode rootNode = xmlDocument.SelectSingleNode(ResourceStringTable.GetString(92396));
                    if (rootNode != null)
                    {
                        XmlNodeList nodeList = rootNode.SelectNodes(ResourceStringTable.GetString(92388));
                        if (nodeList.Count > 0)
                        {
                            foreach (XmlNode xmlNode in nodeList)
                            {
                                XmlPackageFullNameMatcher nodeMatcher = new XmlPackageFullNameMatcher();
                                nodeMatcher.Node = xmlNode;
                                bool isExcluded = ReportNodeFilter.IsExcluded(nodeMatcher.Node);
                                // The node test is the reverse of the removal pass: the node at
                                // the 92380 key must be missing, not present. A report node can
                                // never meet both tests, so it filters at most one of the two
                                // lists.
                                if (nodeMatcher.Node.SelectSingleNode(ResourceStringTable.GetString(92372)) != null
                                    && nodeMatcher.Node.SelectSingleNode(ResourceStringTable.GetString(92380)) == null
                                    && isExcluded
                                    && attachItems.Count > 0)
                                {
                                    // Only the warning depends on MatchesFirstFullNameNode. Items
                                    // matching MatchesSecondFullNameNode are removed either way.
                                    if (attachItems.Any(nodeMatcher.MatchesFirstFullNameNode))
                                    {
                                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(113964) + nodeMatcher.Node.SelectSingleNode(ResourceStringTable.GetString(92372)).InnerText, EventLogEntryType.Warning, ConstantTable.e(459));
                                    }
                                    attachItems.RemoveAll(nodeMatcher.MatchesSecondFullNameNode);
                                }
                            }
                        }
                    }
                    else
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92283), EventLogEntryType.Warning, ConstantTable.e(460));
                    }
                }
                catch (Exception ex)
                {
                    // A report error is logged and attach candidates removed before it stay
                    // removed.
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(92213) + ex.Message, EventLogEntryType.Error, ConstantTable.e(461));
                }
            }

            if (attachItems.Count > 0)
            {
                try
                {
                    // Duplicate detection here groups by ConfigValues and keeps groups that
                    // HasMultipleMsixEntriesGroup accepts. Their keys are logged together in one
                    // entry.
                    List<string> duplicateNames = attachItems
                        .GroupBy(new Func<Item, string>(DelegateCache.Instance.ConfigValues))
                        .Where(new Func<IGrouping<string, Item>, bool>(DelegateCache.Instance.HasMultipleMsixEntriesGroup))
                        .Select(new Func<IGrouping<string, Item>, string>(DelegateCache.Instance.GetMsixEntryKey))
                        .ToList();
                    if (duplicateNames.Count > 0)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.Append(ResourceStringTable.GetString(113698)).AppendLine();
                        foreach (string name in duplicateNames)
                        {
                            stringBuilder.Append(name).AppendLine();
                        }
                        NorreVik.ClientLog.WriteEntryWithId(stringBuilder.ToString(), EventLogEntryType.Information, ConstantTable.e(3));
                        // Regrouping by GetMsixEntryName with GetLatestMsixVersionItem leaves one
                        // item per group. attachItems is reassigned only after the whole query
                        // succeeds, so a failure keeps the earlier list.
                        attachItems = attachItems
                            .GroupBy(new Func<Item, string>(DelegateCache.Instance.GetMsixEntryName))
                            .Select(new Func<IGrouping<string, Item>, Item>(DelegateCache.Instance.GetLatestMsixVersionItem))
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(114555) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(462));
                }
            }

            // An empty attach list ends the method with an informational entry, and no cap or
            // processing runs.
            if (attachItems.Count <= 0)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(106960), EventLogEntryType.Information, ConstantTable.e(465));
                return;
            }

            // Same three-item cap as removal, under the same IsLicensed or CustomerName condition,
            // keeping the first three candidates in order.
            if ((LicenseChecker.IsLicensed || LicenseChecker.CustomerName == ResourceStringTable.GetString(92974)) && attachItems.Count > 3)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(114499), EventLogEntryType.Warning, ConstantTable.e(463));
                attachItems = attachItems.Take(3).ToList();
            }
            NorreVik.ClientLog.WriteEntryWithId(attachItems.Count.ToString() + ResourceStringTable.GetString(114269), EventLogEntryType.Information, ConstantTable.e(464));
            // ProcessItem runs on the remaining candidates in parallel, and the method returns
            // only after every call has finished.
            Parallel.ForEach<Item>(attachItems, new Action<Item>(DelegateCache.Instance.ProcessItem));
        }
    }
}
