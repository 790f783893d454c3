/*
 * Checks the items returned by GetAppvItems against the session records from GetFilteredEntries
 * and turns the differences into log entries and ExecuteWithCache calls. With records present, it
 * splits them into two lists by status and may shrink same-key groups by version. It then builds
 * new records for items left unmatched, trims both sides against each other, and executes the
 * remaining records in weighted order. With no records, only the item side is processed. Each
 * stage catches and logs its own exceptions, so one bad item or group does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Runs one full pass and returns nothing; every result is a side effect on MainLog,
        /// SessionLog or through ExecuteWithCache. The Settings2 flags are read again at each
        /// stage, so the set of stages that run depends on their combination when the call is made.
        /// </summary>
        internal static void SyncAppvItems()
        {
            // Anything not caught by an inner handler lands in the outer catch at the end, which
            // writes one error entry and ends the pass.
            try
            {
                var presence = new ItemPresenceChecker();
                // The start of the pass goes to MainLog, while most per-group and per-item detail
                // below goes to SessionLog.
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(233230), EventLogEntryType.Information, 35);

                presence.Items = new List<Item>();
                // presence holds the item list for the rest of the pass; the debug trimming
                // further down removes entries from it in place.
                presence.Items = GetAppvItems(Settings2.IsDebugMode, false, false);

                // The branch is chosen by SessionState.Records, while the records actually
                // compared are the ones GetFilteredEntries returns.
                if (SessionState.Records.Count > 0)
                {
                    var matcher = new PackageRecordMatcher();
                    List<SessionRecord> entries = new List<SessionRecord>();
                    entries = GetFilteredEntries();
                    // matcher.Records and pendingRecords are separate lists filtered from the same
                    // entries, so removing from one changes neither the other nor entries. A
                    // record that meets neither status predicate takes part in nothing below.
                    matcher.Records = entries.Where(DelegateCache.Instance.HasStatusOther).ToList();
                    List<SessionRecord> pendingRecords = entries.Where(DelegateCache.Instance.HasStatusThird).ToList();

                    // The version-group pass runs only when IsDebugMode is off, while the
                    // execution stages further down need it on, so one call does either this pass
                    // or those executions, never both.
                    if (!Settings2.IsDebugMode && matcher.Records.Count > 0)
                    {
                        try
                        {
                            // Records are grouped by the key from GetDisplayValue; that key is
                            // also the account shown in each group's log text.
                            var invalidPackageRepairGroups = matcher.Records.GroupBy(DelegateCache.Instance.GetDisplayValue);

                            foreach (var invalidPackageRepairGroup in invalidPackageRepairGroups)
                            {
                                if (invalidPackageRepairGroup != null)
                                {
                                    try
                                    {
                                        // Only groups with two or more records are handled; a key
                                        // with a single record stays in matcher.Records untouched.
                                        if (invalidPackageRepairGroup.Count() > 1)
                                        {
                                            var invalidPackageRepairGroupSum = new VersionGroup();
                                            var itemStatusRepairDataSumEntries = new StringBuilder();
                                            // The first line of the group summary names the group
                                            // key, followed by a separator.
                                            itemStatusRepairDataSumEntries.Append("User Account:\t" + invalidPackageRepairGroup.Key + "\t\t\t---------------------").AppendLine();

                                            var invalidPackageRepairGroupList = invalidPackageRepairGroup.ToList();
                                            // The group's Version is the largest ParseAgVersion
                                            // result among its records; because the group has at
                                            // least two records, Max always has values to compare.
                                            invalidPackageRepairGroupSum.Version = invalidPackageRepairGroupList.Max<SessionRecord, Version>(DelegateCache.Instance.ParseAgVersion);
                                            itemStatusRepairDataSumEntries.Append("Failed Package Version:\t" + invalidPackageRepairGroupSum.Version.ToString()).AppendLine();

                                            // The records picked by IsVersionDifferent against
                                            // that maximum are the ones listed in the summary, one
                                            // line each with their Source, Target and Mode.
                                            invalidPackageRepairGroupSum.Records = invalidPackageRepairGroupList.Where(invalidPackageRepairGroupSum.IsVersionDifferent).ToList();

                                            foreach (var item in invalidPackageRepairGroupSum.Records)
                                            {
                                                itemStatusRepairDataSumEntries.Append(ResourceStringTable.GetString(233006) + item.Source + ResourceStringTable.GetString(258467) + item.Target + ResourceStringTable.GetString(258454) + item.Mode).AppendLine();
                                            }

                                            string itemStatusRepairDataSum = itemStatusRepairDataSumEntries.ToString();

                                            // Entries up to 128 characters are written whole; a
                                            // longer summary is swapped for a short line holding
                                            // only the group key and a fixed resource text.
                                            if (itemStatusRepairDataSum.Length <= 128)
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId(itemStatusRepairDataSum, EventLogEntryType.Information, 1146);
                                            }
                                            else
                                            {
                                                NorreVik.SessionLog.WriteEntryWithId("User Account:\t" + invalidPackageRepairGroup.Key + ResourceStringTable.GetString(258443), EventLogEntryType.Information, 1146);
                                            }

                                            // Records for which the group's
                                            // HasMatchingVersionRecord holds leave
                                            // matcher.Records, so later stages work only on what
                                            // survives this pruning.
                                            matcher.Records.RemoveAll(invalidPackageRepairGroupSum.HasMatchingVersionRecord);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure inside one group is logged as a warning and
                                        // the loop moves on to the next group.
                                        string ItemStatusRepairErrorMessageEntry = ResourceStringTable.GetString(258391) + invalidPackageRepairGroup.Key + ResourceStringTable.GetString(258332) + ex.Message;

                                        if (ItemStatusRepairErrorMessageEntry.Length <= 128)
                                        {
                                            NorreVik.SessionLog.WriteEntryWithId(ItemStatusRepairErrorMessageEntry, EventLogEntryType.Warning, 1147);
                                        }
                                        else
                                        {
                                            // Over the 128 limit, the exception text is cut to its
                                            // first 130 characters and marked with " ..."; a
                                            // 200-character message, for example, keeps characters
                                            // 0 to 129.
                                            string ItemRepairErrorMessageEntrySafe = ResourceStringTable.GetString(258391) + invalidPackageRepairGroup.Key + ResourceStringTable.GetString(258332) + ex.Message.Substring(0, Math.Min(ex.Message.Length, 130)) + " ...";
                                            NorreVik.SessionLog.WriteEntryWithId(ItemRepairErrorMessageEntrySafe, EventLogEntryType.Warning, 1147);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in the grouping or enumeration itself stops the remaining
                            // groups, but the rest of the method still runs.
                            string ItemRepairErrorMessageEntry = ResourceStringTable.GetString(258276) + ex.Message;

                            if (ItemRepairErrorMessageEntry.Length <= 128)
                            {
                                NorreVik.SessionLog.WriteEntryWithId(ItemRepairErrorMessageEntry, EventLogEntryType.Warning, 1148);
                            }
                            else
                            {
                                string ItemRepairErrorMessageEntrySafe = ResourceStringTable.GetString(258276) + ex.Message.Substring(0, Math.Min(ex.Message.Length, 130)) + " ...";
                                NorreVik.SessionLog.WriteEntryWithId(ItemRepairErrorMessageEntrySafe, EventLogEntryType.Warning, 1148);
                            }
                        }
                    }

                    // This item-side stage needs IsDebugMode or IsVerbose, together with
                    // IsBackupDone or IsDisposed.
                    if ((Settings2.IsDebugMode || Settings2.IsVerbose) && (Settings2.IsBackupDone || Settings2.IsDisposed))
                    {
                        // A separate list copy, so the removals below do not touch presence.Items.
                        List<Item> unmatchedItems = presence.Items.ToList();

                        // Items are trimmed against the records only when some item satisfies
                        // IsItemNamed and IsDebugMode is on. Otherwise every item counts as
                        // unmatched.
                        if (presence.Items.Any(DelegateCache.Instance.IsItemNamed) && Settings2.IsDebugMode)
                        {
                            if (!Settings2.IsAlertSent)
                            {
                                // Items with a matching record, and then items that
                                // ContainsItemTarget picks out, leave the unmatched list; when
                                // IsAlertSent is set, this trimming is skipped and only a notice
                                // is logged.
                                unmatchedItems.RemoveAll(matcher.HasMatchingRecord);
                                unmatchedItems.RemoveAll(DelegateCache.Instance.ContainsItemTarget);
                            }
                            else
                            {
                                NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(258185), EventLogEntryType.Information, 1149);
                            }
                        }

                        var itemStatusRepairDataEntries = new StringBuilder();
                        itemStatusRepairDataEntries.Append(ResourceStringTable.GetString(258056)).AppendLine();

                        if (unmatchedItems.Count > 0)
                        {
                            foreach (var item in unmatchedItems)
                            {
                                try
                                {
                                    // Only items whose Typeis equals resource string 258992 are
                                    // listed; others are skipped without any entry, though they
                                    // still count in the total shown at the over-length fallback.
                                    if (item.Typeis == ResourceStringTable.GetString(258992))
                                    {
                                        itemStatusRepairDataEntries.Append(item.Typeis + ResourceStringTable.GetString(258989) + item.AppvItemType + ResourceStringTable.GetString(258989) + item.AppvItemName + ResourceStringTable.GetString(258991) + item.AppvItemVersionId).AppendLine();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure while formatting one item becomes a line in the
                                    // report itself, and the loop continues.
                                    itemStatusRepairDataEntries.Append(ResourceStringTable.GetString(258979) + ex.Message).AppendLine();
                                }
                            }
                        }
                        else
                        {
                            itemStatusRepairDataEntries.Append("None").AppendLine();
                        }

                        string itemStatusRepairData = itemStatusRepairDataEntries.ToString();

                        // The same 128-character limit applies; past it, only the number of
                        // unmatched items is logged.
                        if (itemStatusRepairData.Length <= 128)
                        {
                            NorreVik.SessionLog.WriteEntryWithId(itemStatusRepairData, EventLogEntryType.Information, 1150);
                        }
                        else
                        {
                            NorreVik.SessionLog.WriteEntryWithId("Package entries to update found: " + unmatchedItems.Count.ToString() + " > (Package name and additional information are too large for event log)", EventLogEntryType.Information, 1150);
                        }

                        // Each unmatched item of the listed type becomes a fresh SessionRecord,
                        // built according to which of two AppvItemType values it carries; an item
                        // with any other type yields no record.
                        if (unmatchedItems.Count > 0)
                        {
                            List<SessionRecord> firstKindRecords = new List<SessionRecord>();
                            List<SessionRecord> secondKindRecords = new List<SessionRecord>();

                            foreach (var item in unmatchedItems)
                            {
                                try
                                {
                                    if (item.Typeis == ResourceStringTable.GetString(258992))
                                    {
                                        if (item.AppvItemType == ResourceStringTable.GetString(258825))
                                        {
                                            var record = new SessionRecord();
                                            // Every created record gets a new GUID as its
                                            // Category, so two records built from the same item on
                                            // different passes never share one.
                                            record.Category = Guid.NewGuid().ToString();
                                            // Title is set to the same resource string used in the
                                            // Typeis check, so these records pass the Title checks
                                            // in the summary stage.
                                            record.Title = ResourceStringTable.GetString(258992);
                                            record.Owner = ResourceStringTable.GetString(258811);
                                            record.Schedule = ResourceStringTable.GetString(258825);
                                            record.Status = ResourceStringTable.GetString(258817);
                                            record.Source = item.AppvItemName;
                                            record.Target = item.AppvItemVersion;
                                            record.Mode = item.AppvItemId;
                                            record.Path = item.AppvItemVersionId;
                                            firstKindRecords.Add(record);
                                        }

                                        // Records of this second type copy no version into Target,
                                        // unlike those of the first type.
                                        if (item.AppvItemType == ResourceStringTable.GetString(258802))
                                        {
                                            var record = new SessionRecord();
                                            record.Category = Guid.NewGuid().ToString();
                                            record.Title = ResourceStringTable.GetString(258992);
                                            record.Owner = ResourceStringTable.GetString(258811);
                                            record.Schedule = ResourceStringTable.GetString(258802);
                                            record.Status = ResourceStringTable.GetString(258817);
                                            record.Source = item.AppvItemName;
                                            record.Mode = item.AppvItemId;
                                            record.Path = item.AppvItemVersionId;
                                            secondKindRecords.Add(record);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure while building one record is logged, and the
                                    // remaining items are still turned into records.
                                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(258786) + ex.Message + ResourceStringTable.GetString(258724), EventLogEntryType.Warning, 1151);
                                }
                            }

                            // Execution needs IsBackupDone even though the stage also runs on
                            // IsDisposed alone; in that case, records are built but nothing is
                            // executed.
                            if (secondKindRecords.Count > 0 && Settings2.IsBackupDone)
                            {
                                // Records of the second type run before those of the first type,
                                // and each call has its own catch, so one failure does not skip
                                // the rest.
                                foreach (var record in secondKindRecords)
                                {
                                    try
                                    {
                                        ExecuteWithCache(record, null, null, 0, false, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(258697) + ex.Message + ResourceStringTable.GetString(258638), EventLogEntryType.Warning, 1152);
                                    }
                                }
                            }

                            if (firstKindRecords.Count > 0 && Settings2.IsBackupDone)
                            {
                                foreach (var record in firstKindRecords)
                                {
                                    try
                                    {
                                        ExecuteWithCache(record, null, null, 0, false, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(258611) + ex.Message + ResourceStringTable.GetString(258638), EventLogEntryType.Warning, 1153);
                                    }
                                }
                            }
                        }
                        else
                        {
                            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(259583), EventLogEntryType.Information, 80);
                        }
                    }

                    // Trimming and the summary run only when both the item list and the filtered
                    // entries are non-empty; otherwise both record lists stay as filtered, and any
                    // earlier version-group pruning remains.
                    if (presence.Items.Count > 0 && entries.Count > 0)
                    {
                        if (Settings2.IsDebugMode)
                        {
                            // Records whose package is present are picked before packages with a
                            // record are dropped, and removed after. What is left is records
                            // without a package and pending records whose type is not present.
                            List<SessionRecord> presentRecords = matcher.Records.Where(presence.ContainsItem).ToList();
                            // presence.Items is changed in place here; the item-side stage has
                            // already made its own copy, so it is not affected.
                            presence.Items.RemoveAll(matcher.HasRecordFor);
                            matcher.Records.RemoveAll(presentRecords.Contains);
                            pendingRecords.RemoveAll(presence.ContainsItemType);
                        }

                        // The record summary is built and written only when NorreVik.SuppressLogs
                        // is set.
                        if (NorreVik.SuppressLogs)
                        {
                            var recordSummaryEntries = new StringBuilder();
                            recordSummaryEntries.Append(ResourceStringTable.GetString(259528)).AppendLine();

                            if (matcher.Records.Count > 0 || pendingRecords.Count > 0)
                            {
                                if (matcher.Records.Count > 0)
                                {
                                    foreach (var record in matcher.Records)
                                    {
                                        try
                                        {
                                            // Only records whose Title equals resource string
                                            // 258992 get a line, with JoinFamilyNames adding the
                                            // family names to the end.
                                            if (record.Title == ResourceStringTable.GetString(258992))
                                            {
                                                string familyNames = JoinFamilyNames(record);
                                                recordSummaryEntries.Append(record.Title + ResourceStringTable.GetString(258989) + record.Status + ResourceStringTable.GetString(258989) + record.Schedule + ResourceStringTable.GetString(258989) + record.Source + ResourceStringTable.GetString(259469) + familyNames).AppendLine();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A formatting failure for one record is written into
                                            // the summary as a line and does not stop the loop.
                                            recordSummaryEntries.Append(ResourceStringTable.GetString(259449) + ex.Message).AppendLine();
                                        }
                                    }
                                }

                                if (pendingRecords.Count > 0)
                                {
                                    foreach (var record in pendingRecords)
                                    {
                                        try
                                        {
                                            if (record.Title == ResourceStringTable.GetString(258992))
                                            {
                                                string familyNames = JoinFamilyNames(record);
                                                recordSummaryEntries.Append(record.Title + ResourceStringTable.GetString(258989) + record.Status + ResourceStringTable.GetString(258989) + record.Schedule + ResourceStringTable.GetString(258989) + record.Source + ResourceStringTable.GetString(259469) + familyNames).AppendLine();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            recordSummaryEntries.Append(ResourceStringTable.GetString(259418) + ex.Message).AppendLine();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // When both lists are empty, the summary holds a single fixed line
                                // instead of records.
                                recordSummaryEntries.Append(ResourceStringTable.GetString(259373)).AppendLine();
                            }

                            string recordSummary = recordSummaryEntries.ToString();

                            // Summaries up to 128 characters go to MainLog in full, as warnings.
                            if (recordSummary.Length <= 128)
                            {
                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259329) + recordSummary, EventLogEntryType.Warning, 1154);
                            }
                            else
                            {
                                // The fallback count covers every record in both lists, including
                                // any whose Title kept it out of the summary text.
                                int recordCount = matcher.Records.Count + pendingRecords.Count;
                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259314) + recordCount.ToString() + ResourceStringTable.GetString(259245), EventLogEntryType.Warning, 1154);
                            }
                        }
                    }

                    // Pending records are executed whether or not the trimming above ran, so when
                    // items or entries were empty, all filtered pending records are candidates.
                    if (pendingRecords.Count > 0)
                    {
                        List<SessionRecord> enabledRecords = pendingRecords.Where(DelegateCache.Instance.IsEnabledKind).ToList();
                        List<SessionRecord> enabledRecordsTwo = pendingRecords.Where(DelegateCache.Instance.IsEnabledKindTwo).ToList();

                        // Records picked by IsEnabledKindTwo run first, in ascending GetWeight
                        // order; OrderBy is stable, so ties keep their list order.
                        if (enabledRecordsTwo.Count > 0 && Settings2.IsDebugMode)
                        {
                            foreach (var record in enabledRecordsTwo.OrderBy(DelegateCache.Instance.GetWeight).ToList())
                            {
                                // This call has no catch of its own; an exception ends the pass
                                // through the outer handler, and the remaining records and later
                                // stages are skipped.
                                ExecuteWithCache(record, null, null, 0, false, false);
                            }
                        }

                        if (enabledRecords.Count > 0 && Settings2.IsDebugMode)
                        {
                            // Records picked by IsEnabledKind follow, in ascending GetWeightTwo
                            // order, also only when IsDebugMode is on.
                            foreach (var record in enabledRecords.OrderBy(DelegateCache.Instance.GetWeightTwo).ToList())
                            {
                                ExecuteWithCache(record, null, null, 0, false, false);
                            }
                        }
                    }

                    if (matcher.Records.Count > 0)
                    {
                        // What is left in matcher.Records after pruning and trimming is split by
                        // two predicates; a record matching neither is never executed.
                        List<SessionRecord> thirdKindRecords = matcher.Records.Where(DelegateCache.Instance.IsKindThree).ToList();
                        List<SessionRecord> fourthKindRecords = matcher.Records.Where(DelegateCache.Instance.IsKindFour).ToList();

                        if (thirdKindRecords.Count > 0 && Settings2.IsDebugMode)
                        {
                            // Records picked by IsKindThree run before those picked by IsKindFour,
                            // ordered by GetTierValue and GetLevelValue respectively, with no
                            // catch around each call.
                            foreach (var record in thirdKindRecords.OrderBy(DelegateCache.Instance.GetTierValue).ToList())
                            {
                                ExecuteWithCache(record, null, null, 0, false, false);
                            }
                        }

                        if (fourthKindRecords.Count > 0 && Settings2.IsDebugMode)
                        {
                            foreach (var record in fourthKindRecords.OrderBy(DelegateCache.Instance.GetLevelValue).ToList())
                            {
                                ExecuteWithCache(record, null, null, 0, false, false);
                            }
                        }
                    }

                    // Both lists are checked only after all executions; empty lists here get a
                    // single information entry in MainLog.
                    if (matcher.Records.Count == 0 && pendingRecords.Count == 0)
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259228), EventLogEntryType.Information, 1155);
                    }
                }
                else
                {
                    // With no session records, the pass logs this and can only act on items, and
                    // only when IsDebugMode and IsBackupDone are both on.
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259096), EventLogEntryType.Information, 1150);

                    if (Settings2.IsDebugMode && Settings2.IsBackupDone)
                    {
                        if (presence.Items.Count > 0)
                        {
                            // This copy is trimmed only by ContainsItemMatch, because there are no
                            // records to match items against.
                            List<Item> unmatchedItems = presence.Items.ToList();

                            if (Settings2.IsDebugMode)
                            {
                                unmatchedItems.RemoveAll(DelegateCache.Instance.ContainsItemMatch);
                            }

                            // This item report is written to MainLog as a single warning whenever
                            // SuppressLogs is set.
                            if (NorreVik.SuppressLogs)
                            {
                                var itemStatusRepairDataEntries = new StringBuilder();
                                itemStatusRepairDataEntries.Append(ResourceStringTable.GetString(258056)).AppendLine();

                                if (unmatchedItems.Count > 0)
                                {
                                    foreach (var item in unmatchedItems)
                                    {
                                        try
                                        {
                                            if (item.Typeis == ResourceStringTable.GetString(258992))
                                            {
                                                itemStatusRepairDataEntries.Append(item.Typeis + ResourceStringTable.GetString(258989) + item.AppvItemType + ResourceStringTable.GetString(258989) + item.AppvItemName + ResourceStringTable.GetString(258991) + item.AppvItemVersionId).AppendLine();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Unlike the branch above, a formatting failure here
                                            // goes to SessionLog as a warning instead of into the
                                            // report.
                                            NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(260037) + ex.Message + ResourceStringTable.GetString(258724), EventLogEntryType.Warning, 1156);
                                        }
                                    }
                                }
                                else
                                {
                                    itemStatusRepairDataEntries.Append("None").AppendLine();
                                }

                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259329) + itemStatusRepairDataEntries.ToString(), EventLogEntryType.Warning, 1157);
                            }

                            // Records are built from the unmatched items by the same rules as in
                            // the branch above, with their own event ids on failure.
                            List<SessionRecord> firstKindRecords = new List<SessionRecord>();
                            List<SessionRecord> secondKindRecords = new List<SessionRecord>();

                            foreach (var item in unmatchedItems)
                            {
                                try
                                {
                                    if (item.Typeis == ResourceStringTable.GetString(258992))
                                    {
                                        if (item.AppvItemType == ResourceStringTable.GetString(258825))
                                        {
                                            var record = new SessionRecord();
                                            record.Category = Guid.NewGuid().ToString();
                                            record.Title = ResourceStringTable.GetString(258992);
                                            record.Owner = ResourceStringTable.GetString(258811);
                                            record.Schedule = ResourceStringTable.GetString(258825);
                                            record.Status = ResourceStringTable.GetString(258817);
                                            record.Source = item.AppvItemName;
                                            record.Target = item.AppvItemVersion;
                                            record.Mode = item.AppvItemId;
                                            record.Path = item.AppvItemVersionId;
                                            firstKindRecords.Add(record);
                                        }

                                        if (item.AppvItemType == ResourceStringTable.GetString(258802))
                                        {
                                            var record = new SessionRecord();
                                            record.Category = Guid.NewGuid().ToString();
                                            record.Title = ResourceStringTable.GetString(258992);
                                            record.Owner = ResourceStringTable.GetString(258811);
                                            record.Schedule = ResourceStringTable.GetString(258802);
                                            record.Status = ResourceStringTable.GetString(258817);
                                            record.Source = item.AppvItemName;
                                            record.Mode = item.AppvItemId;
                                            record.Path = item.AppvItemVersionId;
                                            secondKindRecords.Add(record);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(258786) + ex.Message + ResourceStringTable.GetString(258724), EventLogEntryType.Warning, 1156);
                                }
                            }

                            // The second-type records again run before the first-type records,
                            // each call in its own catch.
                            if (secondKindRecords.Count > 0 && Settings2.IsBackupDone)
                            {
                                foreach (var record in secondKindRecords)
                                {
                                    try
                                    {
                                        ExecuteWithCache(record, null, null, 0, false, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(258697) + ex.Message + ResourceStringTable.GetString(258638), EventLogEntryType.Warning, 1158);
                                    }
                                }
                            }

                            if (firstKindRecords.Count > 0 && Settings2.IsBackupDone)
                            {
                                foreach (var record in firstKindRecords)
                                {
                                    try
                                    {
                                        ExecuteWithCache(record, null, null, 0, false, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        NorreVik.SessionLog.WriteEntryWithId(ResourceStringTable.GetString(258611) + ex.Message + ResourceStringTable.GetString(258638), EventLogEntryType.Warning, 1159);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With no items at all, only this information entry is written.
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(259969), EventLogEntryType.Information, 1160);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The final handler logs the error under the same 128-character rule, cutting the
                // exception text to 130 characters followed by " ...".
                string ItemRepairErrorMessageEntry = ResourceStringTable.GetString(259908) + ex.Message;

                if (ItemRepairErrorMessageEntry.Length <= 128)
                {
                    NorreVik.MainLog.WriteEntryWithId(ItemRepairErrorMessageEntry, EventLogEntryType.Error, 1161);
                }
                else
                {
                    string ItemRepairErrorMessageEntrySafe = ResourceStringTable.GetString(259908) + ex.Message.Substring(0, Math.Min(ex.Message.Length, 130)) + " ...";
                    NorreVik.MainLog.WriteEntryWithId(ItemRepairErrorMessageEntrySafe, EventLogEntryType.Error, 1161);
                }
            }
        }
    }
}
